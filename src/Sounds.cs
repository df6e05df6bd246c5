using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;

namespace LootMod;

/// <summary>Clips loaded from one folder per item id (ogg), grouped by file name prefix:
/// pickup / held        first clip found
/// drop                 one of these plays whenever it is dropped
/// use                  clips for using the item
/// talk                 lines the item picks at random to say
/// music                music clips</summary>
internal static class Sounds
{
    internal class Set
    {
        public AudioClip pickup, held;
        public AudioClip[] drop = new AudioClip[0], talk = new AudioClip[0], use = new AudioClip[0], music = new AudioClip[0];
    }

    internal static readonly Dictionary<string, Set> ById = new();

    internal static void LoadAll(string dir)
    {
        if (!Directory.Exists(dir)) return;
        foreach (string sub in Directory.GetDirectories(dir))
        {
            // Sorting by path makes "first clip found" the alphabetically first file, so pickup
            // and held are the same on every machine with the same files.
            string[] files = Directory.GetFiles(sub, "*.ogg").OrderBy(f => f).ToArray();
            // Failed loads come back null and are filtered out, so the arrays hold only usable
            // clips and their lengths count only those.
            AudioClip[] Load(string prefix) => files.Where(f => Path.GetFileName(f).StartsWith(prefix)).Select(LoadOgg).Where(h => h).ToArray();
            var e = new Set {
                pickup = Load("pickup").FirstOrDefault(), held = Load("held").FirstOrDefault(),
                drop = Load("drop"), talk = Load("talk"), use = Load("use"), music = Load("music") };
            // The folder name is the item id that For looks up through LootTag.
            ById[Path.GetFileName(sub)] = e;
            Plugin.Log.LogInfo($"sounds {Path.GetFileName(sub)}: pickup {(e.pickup ? 1 : 0)}, held {(e.held ? 1 : 0)}, drop {e.drop.Length}, talk {e.talk.Length}, use {e.use.Length}, music {e.music.Length}");
        }
    }

    private static AudioClip LoadOgg(string path)
    {
        using var req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS);
        ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = false;
        var op = req.SendWebRequest();
        while (!op.isDone) ;
        if (req.result != UnityWebRequest.Result.Success) { Plugin.Log.LogWarning($"sound {path}: {req.error}"); return null; }
        AudioClip c = DownloadHandlerAudioClip.GetContent(req);
        c.name = Path.GetFileNameWithoutExtension(path);
        c.LoadAudioData();
        return c;
    }

    /// <summary>
    /// Null when the object has no LootTag or no folder matched its id.
    /// </summary>
    internal static Set For(GrabbableObject g)
        => (g && g.GetComponent<LootTag>() is LootTag t && t.id != null && ById.TryGetValue(t.id, out Set s)) ? s : null;
}

/// Picks a random drop sound each time the item is dropped.
[HarmonyLib.HarmonyPatch(typeof(GrabbableObject), "PlayDropSFX")]
internal static class RandomDropSfxPatch
{
    static void Prefix(GrabbableObject __instance)
    {
        Sounds.Set s = Sounds.For(__instance);
        // With a single drop clip the item's own dropSFX is left unchanged.
        if (s is not null && s.drop.Length > 1) __instance.itemProperties.dropSFX = s.drop[Random.Range(0, s.drop.Length)];
    }

    static void Postfix(GrabbableObject __instance)
    {
        // Move the mouth along with the drop sound.
        if (__instance.GetComponent<Talker>() is Talker t && __instance.itemProperties.dropSFX) t.Mouth(__instance.itemProperties.dropSFX);
    }
}
