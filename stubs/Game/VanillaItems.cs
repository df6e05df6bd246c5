// Stand-in for the host game's item classes (Assembly-CSharp): the vanilla item scripts (grenade, shovel, flashlight, boombox, ball, ...).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

public class StunGrenadeItem : GrabbableObject
{
    public bool explodeOnCollision, dontRequirePullingPin, spawnDamagingShockwave, DestroyGrenade = true;
    public float chanceToExplode = 100f;
    public string throwString = "Throw grenade : [LMB]";
    public AudioSource itemAudio;
    public AudioClip explodeSFX;
    public bool pinPulled, hasExploded;

    AudioSource Src => itemAudio ? itemAudio : Audio;

    // On press in hand: pulls the pin first unless none is needed, then throws it to GetGrenadeThrowDestination().
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        var thrower = playerHeldBy;
        if (!buttonDown || !isHeld || !thrower) return;
        if (!dontRequirePullingPin && !pinPulled)
        {
            pinPulled = true;
            Engine.Print($"{thrower.playerUsername} pulls the pin of {ItemName}");
            if (HeldByLocal && HUDManager.Instance) HUDManager.Instance.ChangeControlTipMultiple(new[] { throwString }, holdingItem: true, itemProperties);
            return;
        }
        var to = GetGrenadeThrowDestination();
        Engine.Print($"{thrower.playerUsername} throws {ItemName}");
        if (itemProperties.throwSFX && Src) Src.PlayOneShot(itemProperties.throwSFX);
        thrower.DiscardHeldObject(placeObject: true, parentObjectTo: null, placePosition: to, matchRotationOfParent: false);
    }

    // The floor below the first wall or floor point within 12 m along the holder's view (10 m ahead if none).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual Vector3 GetGrenadeThrowDestination()
    {
        var cam = playerHeldBy.gameplayCamera.transform;
        int mask = StartOfRound.Instance ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : 257;
        var p = Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 12f, mask, QueryTriggerInteraction.Ignore)
            ? hit.point - cam.forward * 0.2f : cam.position + cam.forward * 10f;
        return Physics.Raycast(p, Vector3.down, out hit, 50f, mask, QueryTriggerInteraction.Ignore)
            ? hit.point + Vector3.up * itemProperties.verticalOffset : p;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void EquipItem() => base.EquipItem();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void FallWithCurve() => base.FallWithCurve();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnHitGround()
    {
        base.OnHitGround();
        if ((explodeOnCollision || pinPulled) && Random.Range(0f, 100f) < chanceToExplode) ExplodeStunGrenade(DestroyGrenade);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExplodeStunGrenade(bool destroy = false)
    {
        if (hasExploded) return;
        hasExploded = true;
        // Unlike the game's stun grenade, this one stuns and blinds no player or enemy: it only
        // prints, plays its sound and, if set to, spawns an explosion.
        Engine.Print($"{ItemName} goes off: a stun flash");
        if (explodeSFX && Src) Src.PlayOneShot(explodeSFX);
        if (spawnDamagingShockwave) Landmine.SpawnExplosion(transform.position + Vector3.up * 0.2f, false, 1f, 3f);
        if (destroy) DestroyObjectInHand(playerHeldBy);
    }
}

public class Shovel : GrabbableObject
{
    public int shovelHitForce = 1;
    public AudioSource shovelAudio;
    public AudioClip[] hitSFX, swingSFX;
    public AudioClip reelUp;
    const int HitMask = (1 << 3) | (1 << 6) | (1 << 19);

    // On press in hand: hits each IHittable in reach in front of the holder's camera once (not the holder, not held items).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        var holder = playerHeldBy;
        if (!buttonDown || !isHeld || !holder) return;
        var cam = holder.gameplayCamera.transform;
        var done = new HashSet<object>();
        var names = new List<string>();
        bool landed = false;
        // This stub hits at once on the press, unlike the game's shovel, which reels up while the
        // button is held and swings when it is let go; reelUp is never played here.
        foreach (var h in Physics.SphereCastAll(cam.position + cam.right * -0.35f, 0.8f, cam.forward, 1.5f, HitMask, QueryTriggerInteraction.Collide))
        {
            if (!h.transform || h.transform.IsChildOf(transform) || !h.transform.TryGetComponent(out IHittable hittable)) continue;
            if (hittable is PlayerControllerB pc && pc == holder) continue;
            var item = h.transform.GetComponentInParent<GrabbableObject>();
            if (item && (item.isHeld || item.isHeldByEnemy)) continue;
            var det = hittable as EnemyAICollisionDetect;
            if (!done.Add(det ? det.mainScript : hittable)) continue;
            names.Add(det && det.mainScript ? det.mainScript.enemyType.enemyName : hittable is PlayerControllerB p ? p.playerUsername : ((Component)hittable).name);
            landed |= hittable.Hit(shovelHitForce, cam.forward, holder, true, 1);
        }
        Engine.Print($"{holder.playerUsername} swings {ItemName}: " + (names.Count > 0 ? "hits " + string.Join(", ", names) : "hits nothing"));
        var src = shovelAudio ? shovelAudio : Audio;
        PlayRandom(src, swingSFX);
        if (landed) PlayRandom(src, hitSFX);
    }
}

public class FlashlightItem : GrabbableObject
{
    public Light flashlightBulb, flashlightBulbGlow;
    public AudioSource flashlightAudio;
    public AudioClip[] flashlightClips;
    public bool changeMaterial = true, isOn;
    public MeshRenderer flashlightMesh;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        if (!buttonDown) return;
        Switch(!isOn);
        var src = flashlightAudio ? flashlightAudio : Audio;
        PlayRandom(src, flashlightClips);
    }

    public override void UseUpBatteries()
    {
        base.UseUpBatteries();
        Switch(false);
    }

    void Switch(bool on)
    {
        isOn = isBeingUsed = on;
        if (flashlightBulb) flashlightBulb.enabled = on;
        if (flashlightBulbGlow) flashlightBulbGlow.enabled = on;
        Engine.Print($"{ItemName}: flashlight {(on ? "on" : "off")}");
    }
}

public class BoomboxItem : GrabbableObject
{
    public AudioSource boomboxAudio;
    public AudioClip[] musicAudios;
    public bool isPlayingMusic;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        if (buttonDown) Music(!isPlayingMusic);
    }

    public override void UseUpBatteries()
    {
        base.UseUpBatteries();
        Music(false);
    }

    void Music(bool on)
    {
        if (!boomboxAudio) return;
        if (on && (musicAudios == null || musicAudios.Length == 0)) { Engine.Print($"{ItemName}: no music to play"); return; }
        isPlayingMusic = on;
        if (!on) { boomboxAudio.Stop(); Engine.Print($"{ItemName}: music off"); return; }
        boomboxAudio.clip = musicAudios[Random.Range(0, musicAudios.Length)];
        boomboxAudio.loop = true;
        boomboxAudio.Play();
    }
}

public class SoccerBallProp : GrabbableObject
{
    public AudioSource soccerBallAudio;
    public Transform ballCollider;
    public AudioClip[] hitBallSFX;
    bool kicked;

    // A player's touch kicks it ~3 m away from them, along the floor (stopping short of a wall).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ActivatePhysicsTrigger(Collider other)
    {
        base.ActivatePhysicsTrigger(other);
        var kicker = other ? other.GetComponentInParent<PlayerControllerB>() : null;
        if (!kicker || isHeld || isHeldByEnemy) return;
        var dir = transform.position - kicker.transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude < 1e-4f) dir = kicker.transform.forward;
        dir.y = 0f;
        dir.Normalize();
        const int mask = (1 << 0) | (1 << 8);
        var from = transform.position;
        var to = from + dir * 3f;
        if (Physics.Linecast(from + Vector3.up * 0.3f, to + Vector3.up * 0.3f, out RaycastHit wall, mask, QueryTriggerInteraction.Ignore))
            to = wall.point - Vector3.up * 0.3f - dir * 0.3f;
        if (Physics.Raycast(to + Vector3.up, Vector3.down, out RaycastHit floor, 50f, mask, QueryTriggerInteraction.Ignore))
            to = floor.point + Vector3.up * itemProperties.verticalOffset;
        startFallingPosition = from;
        targetFloorPosition = to;
        fallTime = 0f;
        hasHitGround = false;
        kicked = true;
        Engine.Print($"{kicker.playerUsername} kicks {ItemName}");
        var src = soccerBallAudio ? soccerBallAudio : Audio;
        PlayRandom(src, hitBallSFX);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void GrabItem()
    {
        kicked = false;
        base.GrabItem();
    }

    // A kick rolls out in 0.8 s with a small hop; other falls are the plain fall.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void FallWithCurve()
    {
        if (!kicked) { base.FallWithCurve(); return; }
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime / 0.8f);
        float t = fallTime;
        var p = Vector3.Lerp(startFallingPosition, targetFloorPosition, 1f - (1f - t) * (1f - t));
        p.y += 1.2f * t * (1f - t);
        transform.localPosition = p;
        if (t >= 1f) kicked = false;
    }
}

public class WhoopieCushionItem : GrabbableObject
{
    public AudioSource whoopieCushionAudio;
    public AudioClip[] fartAudios;
    float lastFart = -10f;

    // A player's touch plays a fart (at most every 0.5 s) that enemies can hear.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ActivatePhysicsTrigger(Collider other)
    {
        base.ActivatePhysicsTrigger(other);
        if (isHeld || isHeldByEnemy || !other || !other.GetComponentInParent<PlayerControllerB>() || Time.time - lastFart < 0.5f) return;
        var src = whoopieCushionAudio ? whoopieCushionAudio : Audio;
        if (fartAudios == null || fartAudios.Length == 0 || !src) return;
        lastFart = Time.time;
        src.PlayOneShot(fartAudios[Random.Range(0, fartAudios.Length)]);
        if (RoundManager.Instance) RoundManager.Instance.PlayAudibleNoise(transform.position, 8f, 0.7f);
    }
}

/// <summary>
/// This stub holds only fields and overrides nothing, so using it does not spray paint as the
/// game's spray can does.
/// </summary>
public class SprayPaintItem : GrabbableObject
{
    public ParticleSystem sprayParticle;
    public AudioClip spraySFX, sprayCanEmptySFX;
}

public class AnimatedItem : GrabbableObject
{
    public AudioClip grabAudio;
    public bool loopGrabAudio;
    public float noiseRange, noiseLoudness;
}

/// <summary>
/// This stub holds only fields and overrides nothing, so using it neither fires nor reloads as the
/// game's shotgun does.
/// </summary>
public class ShotgunItem : GrabbableObject
{
    public AudioClip noAmmoSFX;
    public AudioClip gunShootSFX;
}
