// Stand-in for the host game's item classes (Assembly-CSharp): Item, GrabbableObject, IHittable, batteries and scan nodes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public class ItemGroup : ScriptableObject
{
    public string itemSpawnTypeName;
}

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public bool isScrap, twoHanded, twoHandedAnimation, isConductiveMetal, itemSpawnsOnGround;
    public int minValue, maxValue, highestSalePercentage, floorYOffset;
    public float weight = 1f, verticalOffset;
    public string grabAnim, useAnim, pocketAnim;
    public bool requiresBattery, automaticallySetUsingPower, holdButtonUse, itemIsTrigger;
    public float batteryUsage;
    public string[] toolTips;
    public Vector3 restingRotation, rotationOffset, positionOffset;
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public AudioClip[] clinkAudios;
    public AudioClip grabSFX, dropSFX, pocketSFX, throwSFX;
    public Sprite itemIcon;
    public bool syncUseFunction, syncInteractLRFunction, saveItemVariable;
    public List<ItemGroup> spawnPositionTypes;
}

[System.Serializable]
public class Battery
{
    public bool empty;
    public float charge;
    public Battery(bool isEmpty, float charge) { empty = isEmpty; this.charge = charge; }
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, maxRange, minRange;
    public bool requiresLineOfSight;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, grabbableToEnemies = true;
    public MeshRenderer mainObjectRenderer;
    public bool isHeld, isHeldByEnemy, isPocketed, hasBeenHeld, isBeingUsed, deactivated, itemUsedUp;
    public PlayerControllerB playerHeldBy;
    // A new item lands once on its first frame; the player's DiscardHeldObject starts a real fall.
    public bool hasHitGround, reachedFloorTarget;
    public float fallTime = 1f;
    public Vector3 startFallingPosition, targetFloorPosition;
    public int floorYRot = -1;
    public int scrapValue;
    public bool scrapPersistedThroughRounds, isInShipRoom, isInElevator;
    public Battery insertedBattery;
    AudioSource audioSource;

    protected AudioSource Audio => audioSource ? audioSource : audioSource = GetComponent<AudioSource>();
    protected bool HeldByLocal => playerHeldBy && playerHeldBy.IsLocal;
    protected string ItemName => itemProperties ? itemProperties.itemName : name;

    // One of the clips, picked at random, when there are any and a source to play them on.
    protected static void PlayRandom(AudioSource src, AudioClip[] clips)
    {
        if (clips != null && clips.Length > 0 && src) src.PlayOneShot(clips[Random.Range(0, clips.Length)]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
        audioSource = GetComponent<AudioSource>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update()
    {
        isInShipRoom = isInElevator = GameWorld.InShip(transform.position);
        if (isBeingUsed && insertedBattery != null && itemProperties && itemProperties.requiresBattery && !insertedBattery.empty)
        {
            insertedBattery.charge -= Time.deltaTime / Mathf.Max(1f, itemProperties.batteryUsage);
            if (insertedBattery.charge <= 0f) { insertedBattery.charge = 0f; insertedBattery.empty = true; isBeingUsed = false; UseUpBatteries(); }
        }
        if (isHeld || isHeldByEnemy) return;
        if (fallTime < 1f) { reachedFloorTarget = false; FallWithCurve(); }
        if (fallTime >= 1f && !hasHitGround)
        {
            hasHitGround = true;
            reachedFloorTarget = true;
            PlayDropSFX();
            OnHitGround();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void LateUpdate()
    {
        if (!isHeld || !playerHeldBy) return;
        if (isPocketed) { transform.position = playerHeldBy.transform.position + Vector3.up; return; }
        var cam = playerHeldBy.gameplayCamera.transform;
        var offset = itemProperties ? itemProperties.rotationOffset : Vector3.zero;
        // The game places a held item at the player's item holder using the item's position and
        // rotation offsets. This stub puts it in front of the camera, applies only rotationOffset,
        // and keeps a pocketed item one metre above the player.
        transform.SetPositionAndRotation(cam.position + cam.forward * 0.45f + Vector3.down * 0.25f, cam.rotation * Quaternion.Euler(offset));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void GrabItem() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void EquipItem()
    {
        isPocketed = false;
        Show(true);
        if (HeldByLocal && HUDManager.Instance && itemProperties)
            HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips, holdingItem: true, itemProperties);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void PocketItem()
    {
        isPocketed = true;
        Show(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DiscardItem()
    {
        playerHeldBy = null;
        isHeld = false;
        isPocketed = false;
        Show(true);
    }

    void Show(bool on)
    {
        foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = on;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UseItemOnClient(bool buttonDown = true)
    {
        if (deactivated || !itemProperties) return;
        if (itemProperties.requiresBattery && (insertedBattery == null || insertedBattery.empty)) return;
        if (itemProperties.holdButtonUse) isBeingUsed = buttonDown;
        else if (buttonDown && itemProperties.automaticallySetUsingPower) isBeingUsed = !isBeingUsed;
        ItemActivate(isBeingUsed, buttonDown);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ItemInteractLeftRight(bool right) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UseUpBatteries() => Engine.Print($"{ItemName}: battery dead");

    // From startFallingPosition to targetFloorPosition (parent space; no parent = world) in the time a free fall of that height takes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void FallWithCurve()
    {
        float drop = Mathf.Abs(startFallingPosition.y - targetFloorPosition.y);
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime / Mathf.Max(0.2f, Mathf.Sqrt(2f * drop / 9.81f)));
        var p = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        p.y = Mathf.Lerp(startFallingPosition.y, targetFloorPosition.y, fallTime * fallTime);
        transform.localPosition = p;
        var rest = itemProperties ? itemProperties.restingRotation : Vector3.zero;
        transform.rotation = Quaternion.Lerp(transform.rotation, Quaternion.Euler(rest.x, transform.eulerAngles.y, rest.z), fallTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnHitGround() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void PlayDropSFX()
    {
        if (itemProperties && itemProperties.dropSFX && Audio) Audio.PlayOneShot(itemProperties.dropSFX);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        var node = GetComponentInChildren<ScanNodeProperties>(true);
        if (!node) return;
        node.subText = $"Value: ${setValueTo}";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual int GetItemDataToSave() => 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void LoadItemSaveData(int saveData) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DestroyObjectInHand(PlayerControllerB playerHolding)
    {
        var p = playerHolding ? playerHolding : playerHeldBy;
        if (p)
        {
            if (p.currentlyHeldObjectServer == this) { p.currentlyHeldObjectServer = null; p.isHoldingObject = false; }
            for (int i = 0; i < p.ItemSlots.Length; i++) if (p.ItemSlots[i] == this) p.ItemSlots[i] = null;
        }
        playerHeldBy = null;
        isHeld = false;
        grabbable = false;
        deactivated = true;
        Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ActivatePhysicsTrigger(Collider other) { }
}

public class PhysicsProp : GrabbableObject { }

// A trigger child of an item: whatever enters it reaches the item's ActivatePhysicsTrigger.
public class GrabbableObjectPhysicsTrigger : MonoBehaviour
{
    public GrabbableObject itemScript;

    // What touches its collider: the engine stand-in sends no physics messages, so the host calls it.
    public void OnTriggerEnter(Collider other)
    {
        if (itemScript) itemScript.ActivatePhysicsTrigger(other);
    }
}
