using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using GameNetcodeStuff;
using Unity.Netcode;
using LethalLib.Modules;

namespace LootMod
{
    // Identifies and extends our spawned objects.
    public class LootTag : MonoBehaviour
    {
        public string id;
        public string behaviour;
        public float blastKill, blastDamage;
        public bool thrown;
        public bool exploded;
        public Vector3 throwStart, throwDir;
        public List<Vector3> path;
        public float flightTime;
        public bool flying;     // on a throw path
        // Orientation for a thrown flying item once it is stuck.
        public Quaternion? pendingRot;
        public Vector3 lastDir;
        public float halfLen;   // spin-axis half length (stick distance)
        public Vector3 tip;     // object-local spin axis (spears)
        public bool disc;       // thrown around its long axis (blade up)
        public int hitForce = 1;
        public PlayerControllerB thrower;
        public readonly HashSet<object> hitThisThrow = new HashSet<object>();
        private void Awake()
        {
            // Clear the hide flags on every child object and on its components.
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                GameObject cg = t.gameObject;
                cg.hideFlags = HideFlags.None;
                foreach (Component comp in cg.GetComponents<Component>())
                    if (comp) comp.hideFlags = HideFlags.None;
            }
        }
        // Quaternion that aligns a blade's flat direction `d` upward (so it
        // lands flat) while spinning by `spinDeg` around that axis.
        public Quaternion DiscAlong(Vector3 d, float spinDeg)
        {
            Vector3 up = Vector3.up;
            // Subtracts d's share of world up, leaving the part perpendicular to d. This assumes d
            // is unit length. Example: d = (1,0,0) gives perp = (0,1,0).
            Vector3 perp = up - d * Vector3.Dot(up, d);
            // When d is vertical, perp is near zero and cannot be normalized, so forward is used.
            if (perp.sqrMagnitude < 1e-6f) perp = Vector3.forward;
            perp.Normalize();
            // Local forward goes to perp and local up to d. The spin then turns about perp in
            // world space.
            return Quaternion.AngleAxis(spinDeg, perp) * Quaternion.LookRotation(perp, d);
        }
        // Landing rotation for travel direction `d`: discs land flat,
        // everything else points along the direction.
        public Quaternion StuckAlong(Vector3 d)
        {
            return disc ? DiscAlong(d, 0f) : PointAlong(d);
        }
        // Quaternion that aligns an object-local spin axis `tip` to direction `d`.
        public Quaternion PointAlong(Vector3 d)
        {
            // The reference up must not be near parallel to tip, or LookRotation(tip, up)
            // degenerates.
            Vector3 up = Mathf.Abs(tip.y) < 0.9f ? Vector3.up : Vector3.forward;
            // The inverse carries tip onto local forward, then forward is turned onto d.
            return Quaternion.LookRotation(d, Vector3.up) * Quaternion.Inverse(Quaternion.LookRotation(tip, up));
        }
    }
}
