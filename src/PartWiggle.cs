/*
 * Animates an item's pivoted child parts each frame from the "parts" list of its manifest entry.
 * Start finds the entry through the LootTag id, looks up each "Part_<name>" child and sizes
 * parallel per-part arrays, all indexed by the same slot as the spec. Update then handles each
 * found part: spring parts go to Spring, and the rest bob, spin or swing with a weight that fades
 * in and out. Children that are not found stay null and are skipped, and an object with no tag or
 * no matching entry gets an empty spec and animates nothing.
 */
using System;
using System.Linq;
using UnityEngine;

namespace LootMod
{
    // Animates the model's pivoted parts ("Part_<name>" children): bob with squash & stretch, spin,
    // swing, or a spring that lags behind the object's motion.
    public class PartWiggle : MonoBehaviour
    {
        /// <summary>
        /// Per-part state in parallel arrays: weight is the 0..1 fade, spinAngle the running spin,
        /// rest the original local positions for bobbing, and the s-prefixed arrays the spring's
        /// angle, angular velocity, last world position and velocity.
        /// </summary>
        GrabbableObject grab;
        Transform[] parts;
        ManifestPart[] spec;
        float[] weight, spinAngle;
        Vector3[] rest;
        Vector3[] sTheta, sOmega, sPos, sVel;
        bool[] sInit;
        void Start()
        {
            grab = GetComponent<GrabbableObject>();
            string id = GetComponent<LootTag>()?.id;
            // No LootTag or no entry with that id leaves spec empty, so every array is zero-length
            // and Update does nothing.
            spec = LootItems.Entries.FirstOrDefault(e => e.m.id == id)?.m.parts ?? new ManifestPart[0];
            parts = spec.Select(s => transform.Find("Part_" + s.name)).ToArray();
            weight = new float[spec.Length]; spinAngle = new float[spec.Length];
            sTheta = new Vector3[spec.Length]; sOmega = new Vector3[spec.Length];
            sPos = new Vector3[spec.Length]; sVel = new Vector3[spec.Length]; sInit = new bool[spec.Length];
            Plugin.Log.LogInfo($"PartWiggle {id}: {parts.Count(p => p != null)}/{spec.Length} parts");
        }
        void Update()
        {
            // parts is null until Start assigns it.
            if (parts == null) return;
            bool held = grab != null && grab.isHeld;
            for (int k = 0; k < parts.Length; k++)
            {
                var s = spec[k];
                if (parts[k] == null || s.when == "talk") continue;
                // Spring parts ignore the "when" rule and the fade weight.
                if (s.spring) { Spring(k, s); continue; }
                // Parts flagged "held" fade to rest while nobody holds the item; spin fades at 0.8
                // per second (1.25 s to full) and the other modes at 3 per second (about 0.33 s).
                float want = s.when == "held" && !held ? 0f : 1f;
                weight[k] = Mathf.MoveTowards(weight[k], want,
                    Time.deltaTime * (s.spin ? 0.8f : 3f));
                // Bob and spin default to the up axis; the swing branch below defaults to right
                // instead.
                Vector3 axis = s.axis != null && s.axis.Length == 3 ? new Vector3(s.axis[0], s.axis[1], s.axis[2]) :
                               Vector3.up;
                if (s.bob)
                {
                    // Phase is in degrees of one cycle: with hz 1 and phase 90 the wave runs a
                    // quarter second ahead. The offset is base plus amp times the sine, scaled by
                    // the fade weight.
                    float lift = weight[k] * (s.@base + s.amp * Mathf.Sin((Time.time * s.hz + s.phase / 360f) * 2f * Mathf.PI));
                    // Captured the first time any bob runs, for all found parts at once, so each
                    // later frame offsets from the original position instead of stacking offsets.
                    if (rest == null) { rest = new Vector3[parts.Length]; for (int r = 0; r < parts.Length; r++) if (parts[r]) rest[r] = parts[r].localPosition; }
                    parts[k].localPosition = rest[k] - axis * lift;
                    // squash & stretch, volume held
                    float st = 1f + 0.08f * Mathf.Sin(Time.time * (s.hz * 5f) + k);
                    // Scaling x and y by 1/sqrt(st) keeps x*y*z at 1: st 1.08 gives about 0.962 on
                    // each side. This pulse runs at five times hz, shifted by the slot index, and
                    // is not scaled by the fade weight.
                    float sw = 1f / Mathf.Sqrt(st);
                    parts[k].localScale = new Vector3(sw, sw, st);
                }
                else if (s.spin)
                {
                    // Advances hz full turns per second, scaled by the fade weight; the modulo
                    // keeps the angle within one turn.
                    spinAngle[k] = (spinAngle[k] + weight[k] * s.hz * 360f * Time.deltaTime) % 360f;
                    parts[k].localRotation = Quaternion.AngleAxis(spinAngle[k], axis);
                }
                else
                {
                    // Swing angle in degrees around the part's axis, or local right when none is
                    // given.
                    float a = weight[k] * (s.@base + s.amp * Mathf.Sin((Time.time * s.hz + s.phase / 360f) * 2f * Mathf.PI));
                    Vector3 ax = s.axis != null && s.axis.Length == 3 ? new Vector3(s.axis[0], s.axis[1], s.axis[2]) :
                                 Vector3.right;
                    parts[k].localRotation = Quaternion.AngleAxis(a, ax);
                }
            }
        }

        // Second-order spring lag: the part's acceleration (minus gravity), taken into the object's frame,
        // drives a damped spring that bends the part away from its local z axis.
        void Spring(int k, ManifestPart s)
        {
            var p = parts[k];
            const float sDt = 0.008333334f;       // fixed 120 Hz tick
            // Capping the frame at 0.05 s stops a hitch from turning into a huge velocity and
            // acceleration.
            float frame = Mathf.Min(Time.deltaTime, 0.05f);
            if (frame <= 0f) return;
            Vector3 pos = p.position;
            // The first call only records the position, since a velocity needs two samples.
            if (!sInit[k]) { sInit[k] = true; sPos[k] = pos; sVel[k] = Vector3.zero; return; }
            Vector3 v = (pos - sPos[k]) / frame;
            Vector3 a = Vector3.ClampMagnitude((v - sVel[k]) / frame, 60f);   // m/s^2
            sPos[k] = pos; sVel[k] = Vector3.ClampMagnitude(v, 30f);
            Vector3 zAxis = Vector3.forward;
            // Subtracting gravity makes the part sag even when still: with the object at rest and
            // upright, local is (0, 9.81, 0), and t comes to about (19.6, 0, 0), so the spring
            // settles bent about 19.6 degrees around local x.
            Vector3 local = transform.InverseTransformDirection(a - Physics.gravity);
            Vector3 t = Vector3.Cross(zAxis, -local) * 2f;
            t -= zAxis * Vector3.Dot(t, zAxis);
            // Defaults are 35 degrees of bend and 2.5 Hz; c = 0.24 * wn is a damping ratio of
            // 0.12, so the part overshoots and rings before settling.
            float maxAng = s.amp > 0f ? s.amp : 35f;
            float wn = 2f * Mathf.PI * (s.hz > 0f ? s.hz : 2.5f);
            float k2 = wn * wn, c = 0.24f * wn;
            // Sub-steps of at most 1/120 s keep the integration stable: a 0.02 s frame gives n = 3
            // steps of about 0.0067 s.
            int n = Mathf.CeilToInt(frame / sDt);        // sub-step
            float dt = frame / n;
            for (int i = 0; i < n; i++)
            {
                sOmega[k] += (k2 * (t - sTheta[k]) - c * sOmega[k]) * dt;
                sTheta[k] += sOmega[k] * dt;
            }
            sTheta[k] -= zAxis * Vector3.Dot(sTheta[k], zAxis);             // no twist around the part's own axis
            // Clamping at the limit also halves the angular velocity, so the part does not keep
            // pressing against it.
            if (sTheta[k].magnitude > maxAng) { sTheta[k] = sTheta[k].normalized * maxAng; sOmega[k] *= 0.5f; }
            float ang = sTheta[k].magnitude;
            // sTheta is an axis times an angle in degrees; tiny angles snap to identity to avoid
            // normalizing a near-zero vector.
            p.localRotation = ang > 0.001f ? Quaternion.AngleAxis(ang, sTheta[k] / ang) : Quaternion.identity;
        }
    }
}
