using UnityEngine;

namespace LootMod;

// Applies a pending rotation once a dropped item has settled on the floor
public class LandPose : MonoBehaviour
{
    GrabbableObject grab;
    LootTag tag;

    void Start()
    {
        grab = GetComponent<GrabbableObject>();
        tag = GetComponent<LootTag>();
    }

    /// <summary>
    /// LateUpdate, so the stored pose wins over rotation set during the fall in Update.
    /// </summary>
    void LateUpdate()
    {
        if (!grab || !tag || !tag.pendingRot.HasValue) return;
        // A pickup cancels the pending pose, so it is not applied at the next drop.
        if (grab.isHeld || grab.isHeldByEnemy) { tag.pendingRot = null; return; }
        if (!grab.reachedFloorTarget || grab.fallTime < 1f) return;
        transform.rotation = tag.pendingRot.Value;
        tag.pendingRot = null;
    }
}
