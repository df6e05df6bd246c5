using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace LootMod;

// Bends the part of a mesh beyond a pivot along its long axis in response to the item's own motion.
// The local acceleration drives a damped spring for the bend angle and another for an axial stretch,
// integrated in substeps of at most 1/120 s. Vertices are rotated rigidly about the pivot, weighted by
// how far past it they lie; an optional second pivot bends the lower part the other way.
public class Floppy : MonoBehaviour
{
    private Mesh mesh;
    private Vector3[] baseV, baseN, curV, curN;
    private float[] w;          // each vertex's share of the bend beyond the pivot
    private float[] legs;       // each vertex's share of the bend below the second pivot
    private Vector3 A, piv, pivLegs;
    private Vector3 theta, omega, lastPos, lastVel;
    private float stretch, sVel, maxStretch;
    private float amp, hz, gain;
    private bool init;

    private void Start()
    {
        var id = GetComponent<LootTag>()?.id;
        var m = LootItems.Entries.FirstOrDefault(e => e.m.id == id)?.m.floppy;
        var f = GetComponent<MeshFilter>();
        if (m == null || !f) { enabled = false; return; }
        // MeshFilter.mesh gives this renderer its own copy, so the bending doesn't affect other
        // items that share the mesh.
        mesh = f.mesh;
        baseV = mesh.vertices;
        baseN = mesh.normals;
        curV = (Vector3[])baseV.Clone();
        curN = (Vector3[])baseN.Clone();
        // The configured x component is negated. A missing axis, or one without three values,
        // falls back to forward.
        A = m.axis != null && m.axis.Length == 3 ? new Vector3(-m.axis[0], m.axis[1], m.axis[2]).normalized : Vector3.forward;
        float lo = baseV.Min(v => Vector3.Dot(v, A)), hi = baseV.Max(v => Vector3.Dot(v, A));
        // "from" is a fraction of the extent along the axis: with lo = 0, hi = 2 and from = 0.25,
        // the pivot sits at 0.5.
        float s0 = lo + (hi - lo) * m.from;
        piv = A * s0;
        // The weight is t^1.5, running from 0 at the pivot to 1 at the far end; halfway along, it
        // is about 0.35. The 1e-4 floor avoids dividing by zero when the pivot is at the end.
        w = baseV.Select(v => { float t = Mathf.Clamp01((Vector3.Dot(v, A) - s0) / Mathf.Max(1e-4f, hi - s0)); return t * Mathf.Sqrt(t); }).ToArray();
        if (m.to > 0f)
        {
            // A second pivot for the lower part, bending with a smaller share.
            float s1 = lo + (hi - lo) * m.to;
            pivLegs = A * s1;
            // This mirrors the upper weight below the second pivot, scaled so the farthest vertex
            // bends 0.6 as much.
            legs = baseV.Select(v => { float t = Mathf.Clamp01((s1 - Vector3.Dot(v, A)) / Mathf.Max(1e-4f, s1 - lo)); return t * Mathf.Sqrt(t) * 0.6f; }).ToArray();
        }
        // Zero or negative settings fall back to 30 degrees, 2 Hz and a gain of 1.5. The stretch
        // has no default, so 0 disables it.
        amp = m.amp > 0 ? m.amp : 30f;
        hz = m.hz > 0 ? m.hz : 2f;
        maxStretch = m.stretch;
        gain = m.gain > 0 ? m.gain : 1.5f;
    }

    private float shownT = -1f, shownS = -1f;

    private void Update()
    {
        // The time step and the measured velocity and acceleration are clamped so a sudden jump in position
        // does not throw the spring into a full spin.
        float dt = Mathf.Min(Time.deltaTime, 0.05f);
        if (dt <= 0f) return;
        var p = transform.position;
        // The first frame only records the position; there is no velocity to measure yet.
        if (!init) { init = true; lastPos = p; return; }
        var vel = (p - lastPos) / dt;
        var acc = Vector3.ClampMagnitude((vel - lastVel) / dt, 60f);
        lastPos = p;
        lastVel = Vector3.ClampMagnitude(vel, 30f);
        var la = transform.InverseTransformDirection(acc);
        var force = Vector3.Cross(A, -la) * gain;
        force -= A * Vector3.Dot(force, A);              // keep the drive perpendicular to the axis
        float push = Mathf.Clamp(-Vector3.Dot(la, A) * 0.02f, -maxStretch, maxStretch);
        // Damping of 0.24 ω gives a damping ratio of 0.12. At 2 Hz, ω is about 12.6 and k about
        // 158.
        float wn = 2 * Mathf.PI * hz, k = wn * wn; float damp = 0.24f * wn;
        // For example, dt = 0.05 gives 6 substeps of about 0.0083 s each.
        int steps = Mathf.CeilToInt(dt * 120f);
        float h = dt / steps;
        for (int i = 0; i < steps; i++)
        {
            omega += (k * (force - theta) - damp * omega) * h;    // damped spring toward the drive
            theta += omega * h;
            sVel += (k * (push - stretch) - damp * sVel) * h;    // same spring for the stretch
            stretch += sVel * h;
        }
        // Any twist about the axis is removed; past the amplitude limit, the angle is capped and
        // the spin is halved.
        theta -= A * Vector3.Dot(theta, A);
        if (theta.magnitude > amp) { theta = theta.normalized * amp; omega *= 0.5f; }
        stretch = Mathf.Clamp(stretch, -maxStretch, maxStretch);

        var t = theta.magnitude;
        // The mesh isn't re-uploaded when neither the angle nor the stretch has changed visibly.
        if (Mathf.Abs(t - shownT) < 0.05f && Mathf.Abs(stretch - shownS) < 0.002f) return;   // no visible change
        shownT = t;
        shownS = stretch;
        var hat = t > 0.001f ? theta / t : Vector3.right;
        for (int i = 0; i < baseV.Length; i++)
        {
            // A vertex with a lower-part weight takes only the lower bend.
            if (legs != null && legs[i] > 0f)
            {
                var qL = Quaternion.AngleAxis(-t * legs[i], hat);     // the lower part bends the other way
                curV[i] = pivLegs + qL * (baseV[i] - pivLegs);
                curN[i] = qL * baseN[i];
            }
            else if (w[i] <= 0f) { curV[i] = baseV[i]; curN[i] = baseN[i]; }
            else
            {
                var q = Quaternion.AngleAxis(t * w[i], hat);
                var r = baseV[i] - piv;
                r += A * (Vector3.Dot(r, A) * stretch * w[i]);        // axial stretch, same weight
                curV[i] = piv + q * r;
                curN[i] = q * baseN[i];
            }
        }
        mesh.vertices = curV;
        mesh.normals = curN;
        // Bounds are recalculated so culling follows the bent shape.
        mesh.RecalculateBounds();
    }
}
