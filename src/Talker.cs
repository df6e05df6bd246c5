using System.Collections.Generic;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LootMod;

/// Plays a random talk line now and then while the item is held: the host rolls the
/// interval and the line, every peer plays it (muffled in a pocket), and the mouth
/// and eyes move along with it.
public class Talker : MonoBehaviour
{
    private const string Msg = "Scrapalooza.Talk";
    private const float EnvRate = 40f;
    private GrabbableObject grab;
    private AudioSource audio;
    private Sounds.Set set;
    // singing mouth: vertices bent about a hinge, weighted by the mesh's second UV channel
    private Mesh mesh;
    private Vector3[] baseV, baseN, curV, curN;
    private float[] w;
    private Vector3 piv, axis;
    private float amp, jawShown = -1f;
    // singing eyes: the manifest parts with "when":"talk"; they dart while it is singing
    private Transform[] eyes;
    private Quaternion[] eyeRest;
    private Vector3[] eyeAxis;
    private AudioClip talking;
    private float talkStart;
    private float jaw, next = -1f, eyeTarget, eyeAngle;
    private float nextEye;
    private bool wasHeld;

    /// clip -> loudness curve (EnvRate steps a second), so the jaw follows its syllables
    private static readonly Dictionary<AudioClip, float[]> envCache = new();

    internal static void Init()
        => ItemNet.On(Msg, (no, v) => { if (no.GetComponent<Talker>() is Talker t) t.Speak(Mathf.RoundToInt(v.x)); });

    private void Start()
    {
        grab = GetComponent<GrabbableObject>();
        audio = GetComponent<AudioSource>();
        set = Sounds.For(grab);
        string id = GetComponent<LootTag>()?.id;
        ManifestItem item = LootItems.Entries.FirstOrDefault(e => e.m.id == id)?.m;
        ManifestPart[] manifest = item?.parts ?? new ManifestPart[0];
        // the singing eyes: every part with "when":"talk" that the model has;
        // they dart left/centre/right and settle back.
        ManifestPart[] eyeParts = manifest.Where(p => p.when == "talk" && transform.Find("Part_" + p.name)).ToArray();
        eyes = eyeParts.Select(p => transform.Find("Part_" + p.name)).ToArray();
        // A zero axis falls back to forward.
        eyeAxis = eyeParts.Select(p => LootItems.V(p.axis) == Vector3.zero ? Vector3.forward : LootItems.V(p.axis).normalized).ToArray();
        eyeRest = eyes.Select(e => e.localRotation).ToArray();
        // optional singing mouth: the manifest item has a "jaw" and the mesh carries weights in UV channel 1
        var mf = GetComponent<MeshFilter>();
        var ch = new List<Vector2>();
        mf.sharedMesh.GetUVs(1, ch);
        // Without a jaw entry or a weight per vertex, mesh stays null and Bend never runs.
        if (item?.jaw != null && ch.Count == mf.sharedMesh.vertexCount)
        {
            // mf.mesh gives this object its own mesh copy, so bending does not affect other items
            // sharing the model.
            mesh = mf.mesh; baseV = mesh.vertices; baseN = mesh.normals;
            curV = (Vector3[])baseV.Clone(); curN = (Vector3[])baseN.Clone();
            w = ch.Select(u => u.x).ToArray();
            piv = LootItems.V(item.jaw.pivot);
            axis = LootItems.V(item.jaw.axis).normalized;
            amp = item.jaw.amp;
        }
        Plugin.Log.LogInfo($"Talker {id}: {set?.talk.Length ?? 0} lines, {eyes.Length} eyes, jaw {(mesh ? "yes" : "no")}");
    }

    private void Speak(int k)
    {
        // Each peer checks the held state itself, so a line that arrives after the drop is
        // ignored.
        if (set == null || set.talk.Length == 0 || !audio || !grab || !grab.isHeld) return;
        AudioClip c = set.talk[Mathf.Abs(k) % set.talk.Length];
        bool pocket = grab && grab.isPocketed;
        // muffled and quieter in a pocket
        var lp = GetComponent<AudioLowPassFilter>() ?? gameObject.AddComponent<AudioLowPassFilter>();
        lp.cutoffFrequency = 900f;
        lp.enabled = pocket;
        audio.PlayOneShot(c, pocket ? 0.6f : 1f);
        WalkieTalkie.TransmitOneShotAudio(audio, c, pocket ? 0.6f : 1f);
        if (RoundManager.Instance)
            RoundManager.Instance.PlayAudibleNoise(transform.position, pocket ? 10f : 16f, pocket ? 0.4f : 0.7f);
        talking = c;
        talkStart = Time.time;
        // Zero makes the eyes pick a target on the next frame.
        nextEye = 0f;
    }

    private static float[] Envelope(AudioClip c)
    {
        if (envCache.TryGetValue(c, out float[] e)) return e;
        var data = new float[c.samples * c.channels];
        // Clips whose data can't be read cache an empty curve, so they are not retried, and the
        // jaw stays shut for them.
        if (!c.GetData(data, 0)) return envCache[c] = new float[0];
        // This is the number of interleaved samples in each 1/40 s step. For example, 44100 Hz
        // stereo gives 2205.
        int step = Mathf.Max(1, (int)(c.frequency * c.channels / EnvRate));
        // The extra entry holds the trailing partial step.
        e = new float[data.Length / step + 1];
        // A small floor keeps a silent clip from dividing by zero.
        float peak = 0.0001f;
        for (int i = 0; i < e.Length; i++)
        {
            double s = 0; int n = 0;
            for (int j = i * step; j < Mathf.Min(data.Length, (i + 1) * step); j++) { s += data[j] * data[j]; n++; }
            e[i] = n > 0 ? Mathf.Sqrt((float)(s / n)) : 0f;
            peak = Mathf.Max(peak, e[i]);
        }
        // Normalised so the jaw thresholds in Update work the same for quiet and loud clips.
        for (int i = 0; i < e.Length; i++) e[i] /= peak;
        return envCache[c] = e;
    }

    /// Start moving the mouth along with a clip, wherever it is heard from.
    internal void Mouth(AudioClip c) { talking = c; talkStart = Time.time; nextEye = 0f; }

    private void Update()
    {
        HostTimer();
        // The muffling is only for the pocket: take the filter off whenever the fish is out of it
        var lp = GetComponent<AudioLowPassFilter>();
        if (lp && lp.enabled && grab && !grab.isPocketed) lp.enabled = false;
        // Only on the frame it becomes held, so the mouth moves with the pickup clip once.
        if (grab && grab.isHeld && !wasHeld && set?.pickup) Mouth(set.pickup);
        wasHeld = grab && grab.isHeld;
        float t = talking ? Time.time - talkStart : 0f;
        bool now = talking && t < talking.length;
        if (talking && !now) talking = null;
        float target = 0f;
        if (now)
        {
            float[] env = Envelope(talking);
            float e01 = env.Length > 0 ? env[Mathf.Min(env.Length - 1, (int)(t * EnvRate))] : 0f;
            // Three jaw poses: shut, half open above 0.18, fully open above 0.45.
            target = e01 > 0.45f ? 1f : e01 > 0.18f ? 0.55f : 0f;
        }
        // At 9 per second, going from shut to fully open takes about 0.11 s.
        jaw = Mathf.MoveTowards(jaw, target, Time.deltaTime * 9f);
        // jawShown starts at -1, so the first frame always bends, and later frames skip rebuilding
        // the mesh for tiny changes.
        if (mesh && Mathf.Abs(jaw - jawShown) > 0.01f) Bend(jaw);
        // singing eyes: dart between left/centre/right while it talks and settle back
        // when it stops; a new target every beat of 0.25-0.7 seconds
        if (now && Time.time >= nextEye)
        {
            float[] pos = { -22f, 0f, 22f };
            float pick;
            // Re-rolls until the target differs, so every beat visibly moves the eyes.
            do pick = pos[Random.Range(0, 3)]; while (pick == eyeTarget);
            eyeTarget = pick;
            nextEye = Time.time + Random.Range(0.25f, 0.7f);
        }
        if (!now) eyeTarget = 0f;
        // At 400 degrees a second, 22 degrees is reached in about 0.06 s.
        eyeAngle = Mathf.MoveTowards(eyeAngle, eyeTarget, Time.deltaTime * 400f);
        for (int i = 0; i < eyes.Length; i++)
            eyes[i].localRotation = eyeRest[i] * Quaternion.AngleAxis(eyeAngle, eyeAxis[i]);
    }

    private void Bend(float a)
    {
        jawShown = a;
        for (int i = 0; i < baseV.Length; i++) if (w[i] > 0f)
        {
            // The angle scales with jaw and weight. For example, amp 30, weight 0.5 and jaw 1 give
            // 15 degrees; vertices with weight 0 never move.
            Quaternion q = Quaternion.AngleAxis(a * amp * w[i], axis);
            curV[i] = piv + q * (baseV[i] - piv);
            curN[i] = q * baseN[i];
        }
        mesh.vertices = curV;
        mesh.normals = curN;
    }

    // host rolls the random interval between lines and tells everyone which line to say
    private void HostTimer()
    {
        var nm = NetworkManager.Singleton;
        if (nm is null || !nm.IsServer || StartOfRound.Instance is null) return;
        // Orbit resets the timer too, so a fish held into the next round doesn't talk on landing.
        if (StartOfRound.Instance.inShipPhase) { next = -1f; return; }
        if (!grab || !grab.IsSpawned || grab.deactivated || set == null || set.talk.Length == 0) return;
        // Resetting means the next pickup waits a fresh 60-180 s instead of talking at once.
        if (!grab.isHeld) { next = -1f; return; }
        if (next < 0f) next = Time.time + Random.Range(60f, 180f);
        if (Time.time < next) return;
        next = Time.time + Random.Range(60f, 180f);
        // The line index rides in x because the message carries a Vector3; receivers round it
        // back.
        ItemNet.Send(Msg, grab.NetworkObject, new Vector3(Random.Range(0, set.talk.Length), 0, 0));
    }
}

/// Plays an item's held sound while it is being held (with windDown, it slows down
/// and fades instead of cutting off when it is put down). In a pocket it is muffled,
/// quieter and makes half the noise.
public class HeldSound : MonoBehaviour
{
    internal class Src
    {
        public AudioClip clip;
        public bool loop;
        public bool windDown;
        public float range, loud;        // noise this thing makes, metres out and 0..1 at the item
        public bool inPocket = true;     // false: silent while pocketed
    }
    internal static readonly Dictionary<string, Src> ById = new();
    private GrabbableObject grab;
    private AudioSource audio;
    private AudioLowPassFilter lp;
    private Src s;
    private bool playing;
    private float noiseT, spin;
    private int sameSpot;
    private Vector3 lastPos;

    private void Start()
    {
        grab = GetComponent<GrabbableObject>();
        audio = GetComponent<AudioSource>();
        string id = GetComponent<LootTag>()?.id;
        if (id != null) ById.TryGetValue(id, out s);
    }

    private void Update()
    {
        if (!grab || !audio || s == null || !s.clip) return;
        bool play = grab.isHeld && (s.inPocket || !grab.isPocketed);
        if (s.windDown)
        {
            // At 0.8 a second, a full wind-down takes 1.25 s.
            spin = Mathf.MoveTowards(spin, play ? 1f : 0f, Time.deltaTime * 0.8f);     // a ratchet slowing down
            if (spin > 0f && !playing) { audio.clip = s.clip; audio.loop = true; audio.Play(); playing = true; }
            if (playing)
            {
                audio.volume = spin * 0.7f;
                audio.pitch = Mathf.Lerp(0.35f, 1f, spin);
                // Stops only if the shared source still holds this clip, so another sound is not
                // cut off.
                if (spin <= 0f) { if (audio.clip == s.clip) audio.Stop(); audio.volume = 1f; audio.pitch = 1f; playing = false; }
            }
            // While winding down after release, no pocket filter or noise is applied.
            if (!play) return;
        }
        else if (play && !playing)
        {
            audio.clip = s.clip; audio.loop = s.loop; audio.Play(); playing = true;
        }
        else if (!play && playing)
        {
            if (audio.clip == s.clip) audio.Stop();
            audio.volume = 1f;
            if (lp) lp.cutoffFrequency = 20000f;     // reset, in case pocket dulled it
            playing = false;
        }
        if (!playing) return;
        if (!lp) lp = GetComponent<AudioLowPassFilter>() ?? gameObject.AddComponent<AudioLowPassFilter>();
        lp.enabled = true;
        lp.cutoffFrequency = grab.isPocketed ? 1700f : 20000f;
        if (!s.windDown) audio.volume = grab.isPocketed ? 0.5f : 1f;
        // so an odd sound being made is noticed: enemies hear it
        if (!audio.isPlaying || !RoundManager.Instance || s.range <= 0f) return;
        if ((noiseT -= Time.deltaTime) > 0f) return;
        noiseT = 0.75f;
        // Counts consecutive 0.75 s ticks spent within 4 m of the last spot.
        sameSpot = Vector3.Distance(lastPos, transform.position) < 4f ? sameSpot + 1 : 0;
        lastPos = transform.position;
        float m = grab.isPocketed ? 0.5f : 1f;
        RoundManager.Instance.PlayAudibleNoise(transform.position, s.range * m, s.loud * m, sameSpot,
            grab.isInElevator && StartOfRound.Instance.hangarDoorsClosed);
    }
}

/// When this item is hit while it is not held, every peer plays a hit sound, makes
/// noise and rocks the item about its base for a few seconds.
public class WobbleBag : MonoBehaviour, IHittable
{
    internal static AudioClip[] HitClips = new AudioClip[0];
    private GrabbableObject grab;
    private AudioSource audio;
    private Vector3 axis, basePos, pivot;
    private Quaternion baseRot;
    private float t = -1f;
    internal const string Msg = "Scrapalooza.BagHit";

    private void Awake()
    {
        grab = GetComponent<GrabbableObject>();
        audio = GetComponent<AudioSource>();
    }

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (grab == null || grab.isHeld || grab.NetworkObject == null) return false;
        // Tell everyone.
        ItemNet.Send(Msg, grab.NetworkObject, hitDirection);
        return true;
    }

    private void Play(Vector3 dir)
    {
        if (grab == null || grab.isHeld) return;
        if (HitClips.Length > 0 && audio) audio.PlayOneShot(HitClips[Random.Range(0, HitClips.Length)]);
        WalkieTalkie.TransmitOneShotAudio(audio, HitClips.Length > 0 ? HitClips[0] : null, 1f);
        // loud enough for nearby enemies to hear
        RoundManager.Instance.PlayAudibleNoise(transform.position, 22f, 1f, 0, grab.isInShipRoom && StartOfRound.Instance.hangarDoorsClosed, 101158);
        // Only captured when not already rocking, so repeat hits rock about the resting pose
        // rather than a tilted one.
        if (t < 0f) { basePos = transform.position; baseRot = transform.rotation; }    // this shake's resting spot
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
        // The axis is horizontal and perpendicular to the hit, so the item tips away from it.
        axis = Vector3.Cross(Vector3.up, dir.normalized);
        // rock about the contact point, where it sits on the ground
        pivot = basePos - Vector3.up * (grab.itemProperties ? grab.itemProperties.verticalOffset : 0f);
        t = 0f;
    }

    private void Update()
    {
        if (t < 0f) return;
        if (grab.isHeld || grab.isHeldByEnemy) { t = -1f; return; }
        t += Time.deltaTime;
        // The swing is 22 degrees at about 1.4 swings a second, decaying to roughly 0.2 degrees by
        // 3 s.
        float a = 22f * Mathf.Exp(-t * 1.6f) * Mathf.Sin(t * 9f);
        Quaternion q = Quaternion.AngleAxis(a, axis);
        // Ends exactly on the resting pose.
        if (t > 3f) q = Quaternion.identity;
        transform.SetPositionAndRotation(pivot + q * (basePos - pivot), q * baseRot);
        if (t > 3f) t = -1f;
    }

    internal static void Init() => ItemNet.On(Msg, (no, dir) => no.GetComponent<WobbleBag>()?.Play(dir));
}
