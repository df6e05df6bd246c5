/*
 * Plays a use sound when an item is used. It also alerts enemies with noise from the server, and
 * briefly squashes non-play items. Start reads its settings from the LootTag and the matching
 * LootItems entry. Pick chooses from the item's sound set, then whoopie clips, then the squeak,
 * and play items without a set get no clip. Play items refuse overlapping uses until the clip
 * ends, skip the squash, and repeat their noise every second while the clip lasts. Step items also
 * trigger when a moving player treads on them.
 */
using System.Collections;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LootMod;

public class UseSound : MonoBehaviour
{
    // Farting whoopie cushion noises
    internal static AudioClip[] Farts = new AudioClip[0];
    internal static AudioClip Squeak;

    GrabbableObject grab;
    AudioSource audio;
    Sounds.Set set;
    bool play, step, farts;  // play behaviour, footstep pads, whoopie gag
    float noiseRange = 22f, noiseLoud = 0.9f; // interaction noise volume
    float squashTime = -1f;         // active when >= 0
    float squashDepth = 0.3f;
    Vector3 baseScale;
    float busyUntil;
    int noiseCount;

    void Start()
    {
        grab = GetComponent<GrabbableObject>();
        audio = GetComponent<AudioSource>();
        set = Sounds.For(grab);
        var tag = GetComponent<LootTag>();
        play = tag && tag.behaviour == "play";
        // With no tag, the lookup compares entries against a null id.
        var m = LootItems.Entries.FirstOrDefault(e => e.m.id == tag?.id)?.m;
        step = m?.step == true;
        farts = m?.squeak == "whoopie";
        // useNoise is used only when it holds exactly two values: range first, then loudness.
        if (m?.useNoise?.Length == 2) { noiseRange = m.useNoise[0]; noiseLoud = m.useNoise[1]; }
        // The resting scale is captured once, and every squash frame is scaled from it.
        baseScale = transform.localScale;
    }

    AudioClip Pick()
    {
        if (set == null || set.use.Length == 0)
        {
            // A play item with no sound set gets null here, so Use does nothing.
            if (!farts || Farts.Length == 0) return play ? null : Squeak;
            return Farts[Random.Range(0, Farts.Length)];
        }
        return set.use[Random.Range(0, set.use.Length)];
    }

    internal void Use() { Use(0.3f); }

    internal void Use(float squashDepth)
    {
        if (play && Time.time < busyUntil) return;
        var clip = Pick();
        if (!clip || !audio) return;
        audio.PlayOneShot(clip);
        WalkieTalkie.TransmitOneShotAudio(audio, clip);
        // busyUntil is set on every use but only checked for play items.
        busyUntil = Time.time + clip.length;
        // Play clips keep their own animation
        if (!play)
        {
            squashTime = 0f;
            this.squashDepth = squashDepth;
        }
        // Non-play items make a short noise at range 8 and loudness 0.4.
        Noise(play ? noiseRange : 8f, play ? noiseLoud : 0.4f);
        if (play) StartCoroutine(PlayNoise(clip.length));
    }

    IEnumerator PlayNoise(float len)
    {
        // For a 3.5 s clip, noises follow the first one at about 1, 2 and 3 s, and then the loop
        // ends at t=4.
        float t = 1f;
        while (t < len) { yield return new WaitForSeconds(1f); Noise(noiseRange, noiseLoud); t++; }
    }

    void Noise(float range, float loud)
    {
        var nm = NetworkManager.Singleton;
        // Noise is raised only on the server. The counter gives each call a new noise id.
        if (nm != null && nm.IsServer && RoundManager.Instance)
            RoundManager.Instance.PlayAudibleNoise(transform.position, range, loud, noiseCount++,
                grab && grab.isInElevator && StartOfRound.Instance.hangarDoorsClosed);
    }

    void Update()
    {
        // Quick compress-and-pop (vertical squash, ease back out)
        if (squashTime >= 0f)
        {
            squashTime += Time.deltaTime;
            float t = squashTime;
            float y, xz;
            if (t < 0.08f)
            {
                // The item compresses linearly to 1−depth over the first 0.08 s.
                y = 1f - squashDepth * (t / 0.08f);
            }
            else
            {
                float a = t - 0.08f;
                // A damped wave that starts exactly at 1−depth, so there is no jump between
                // phases. The squash is applied on the local z axis.
                y = 1f - squashDepth * Mathf.Exp(-a * 9f) * Mathf.Cos(a * 22f);
            }
            // The sides bulge by 15% of the compression. For example, y=0.7 gives xz=1.045.
            xz = 1f + Mathf.Max(0f, 1f - y) * 0.15f;
            transform.localScale = Vector3.Scale(baseScale, new Vector3(xz, xz, y));
            // After 0.6 s the scale snaps back to the resting scale and the animation ends.
            if (t > 0.6f) { transform.localScale = baseScale; squashTime = -1f; }
        }
        // Tread on it: walking near a rested pad squashes it too (throttled)
        if (step && grab && !grab.isHeld && grab.hasHitGround && Time.time > stepCool
            && StartOfRound.Instance)
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
            {
                if (!p || !p.isPlayerControlled || p.isPlayerDead) continue;
                var d = p.transform.position - transform.position;
                // Vertical distance counts half
                d.y *= 0.5f;
                // A player 0.3 away horizontally and 0.4 above counts as 0.3 and 0.2, a distance
                // of about 0.36, which is inside 0.45 if they are moving.
                if (d.magnitude < 0.45f && p.thisController.velocity.sqrMagnitude > 0.5f)
                {
                    // Triggers at most once every 0.8 s, with a deeper 0.5 squash, for the first
                    // qualifying player.
                    stepCool = Time.time + 0.8f;
                    Use(0.5f);
                    break;
                }
            }
    }

    float stepCool;
}
