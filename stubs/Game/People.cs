// Stand-in for the host game's people (Assembly-CSharp): players, enemies, explosions and the HUD.
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour, IHittable
    {
        public ulong playerClientId;
        public string playerUsername = "Player";
        public int health = 100;
        public bool isPlayerDead, isPlayerControlled = true, criticallyInjured, inAnimationWithEnemy;
        public float sprintMeter = 1f;
        public float poisonSpeed, poisonInertia = 0.1f, drunknessSpeed = 1f, drunknessInertia = 0.1f;
        public bool increasingPoisonThisFrame, increasingDrunknessThisFrame;
        public bool equippedUsableItemQE, isHoldingObject;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public Camera gameplayCamera;
        public Transform localItemHolder;
        public Animator playerBodyAnimator;
        public CharacterController thisController;
        public AudioSource itemAudio;
        int lastPocketed = -1;

        // Shovels and darts: 20 damage for force 1-2, 30 for 3-4, 100 above.
        [MethodImpl(MethodImplOptions.NoInlining)]
        bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
        {
            if (!AllowPlayerDeath()) return false;
            if (force > 0)
                DamagePlayerFromOtherClientServerRpc(force <= 2 ? 20 : force <= 4 ? 30 : 100, hitDirection,
                    playerWhoHit ? (int)playerWhoHit.playerClientId : -1);
            return true;
        }

        bool AllowPlayerDeath() => !isPlayerDead && isPlayerControlled;

        public void DamagePlayerFromOtherClientServerRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit)
            => DamagePlayer(damageAmount, true, true, CauseOfDeath.Bludgeoning, 0, false, hitDirection);

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (!AllowPlayerDeath()) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            Engine.Print($"{playerUsername} takes {damageNumber} damage ({causeOfDeath}), health {health}");
            if (IsLocal && HUDManager.Instance) HUDManager.Instance.UpdateHealthUI(health, true);
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
            else if (health < 10 && !criticallyInjured) MakeCriticallyInjured(true);
        }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (!AllowPlayerDeath()) return;
            for (int i = 0; i < ItemSlots.Length; i++)
                if (ItemSlots[i]) { currentItemSlot = i; currentlyHeldObjectServer = ItemSlots[i]; DiscardHeldObject(); }
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            criticallyInjured = false;
            Engine.Print($"{playerUsername} died ({causeOfDeath})");
        }

        public void MakeCriticallyInjured(bool enable)
        {
            criticallyInjured = enable;
            Engine.Print($"{playerUsername} is {(enable ? "" : "no longer ")}critically injured");
        }

        internal bool IsLocal => GameNetworkManager.Instance && GameNetworkManager.Instance.localPlayerController == this;

        // Takes the item in hand; whatever was in hand goes to the pocket first.
        public void GrabObject(GrabbableObject g)
        {
            if (!g || g.isHeld || isPlayerDead) return;
            PocketHeld();
            int slot = ItemSlots[currentItemSlot] ? System.Array.FindIndex(ItemSlots, s => !s) : currentItemSlot;
            if (slot < 0) { Engine.Print($"{playerUsername}: inventory full"); return; }
            currentItemSlot = slot;
            ItemSlots[slot] = g;
            g.hasBeenHeld = g.isHeld = true;
            g.isPocketed = false;
            g.playerHeldBy = this;
            g.fallTime = 1f;
            g.hasHitGround = g.reachedFloorTarget = false;
            currentlyHeldObjectServer = g;
            isHoldingObject = true;
            // The grabbing player's client owns the item, so owner-only actions run there.
            if (IsLocal) g.NetworkObject.ChangeOwnership(NetworkManager.Singleton.LocalClientId);
            if (g.itemProperties.grabSFX) itemAudio.PlayOneShot(g.itemProperties.grabSFX);
            g.GrabItem();
            g.EquipItem();
        }

        // Lets go of the held item: it falls to the floor below it, or onto placePosition.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default,
            bool matchRotationOfParent = true)
        {
            var g = currentlyHeldObjectServer;
            if (!g) return;
            g.DiscardItem();
            g.playerHeldBy = null;
            g.transform.SetParent(null, true);
            g.isHeld = g.isPocketed = false;
            g.startFallingPosition = g.transform.position;
            g.targetFloorPosition = placeObject ? placePosition
                : GameWorld.FloorBelow(g.transform.position) + Vector3.up * g.itemProperties.verticalOffset;
            g.floorYRot = placeObject ? Mathf.RoundToInt(g.transform.eulerAngles.y) : -1;
            g.fallTime = 0f;
            g.hasHitGround = g.reachedFloorTarget = false;
            g.isInShipRoom = g.isInElevator = GameWorld.InShip(g.targetFloorPosition);
            ItemSlots[currentItemSlot] = null;
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
        }

        // The use button: the press, and the release for items used by holding the button.
        public void ActivateItem(bool buttonDown)
        {
            var g = currentlyHeldObjectServer;
            if (!g || (!buttonDown && !g.itemProperties.holdButtonUse)) return;
            g.UseItemOnClient(buttonDown);
        }

        public void InteractLeftRight(bool right)
        {
            if (currentlyHeldObjectServer && equippedUsableItemQE) currentlyHeldObjectServer.ItemInteractLeftRight(right);
        }

        public void PocketHeld()
        {
            var g = currentlyHeldObjectServer;
            if (!g) return;
            if (g.itemProperties.pocketSFX) itemAudio.PlayOneShot(g.itemProperties.pocketSFX);
            g.PocketItem();
            lastPocketed = currentItemSlot;
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
        }

        // Takes the last pocketed item out again.
        public void EquipPocketed()
        {
            if (lastPocketed < 0 || !ItemSlots[lastPocketed] || currentlyHeldObjectServer == ItemSlots[lastPocketed]) return;
            int slot = lastPocketed;
            PocketHeld();
            currentItemSlot = slot;
            var g = currentlyHeldObjectServer = ItemSlots[slot];
            isHoldingObject = true;
            lastPocketed = System.Array.FindLastIndex(ItemSlots, s => s && s != g);
            if (g.itemProperties.grabSFX) itemAudio.PlayOneShot(g.itemProperties.grabSFX);
            g.EquipItem();
        }

        // Poison and drunkenness wear off unless something raised them this frame.
        void LateUpdate()
        {
            if (!increasingDrunknessThisFrame) drunknessInertia = Mathf.MoveTowards(drunknessInertia, 0.1f, Time.deltaTime * 0.5f);
            if (!increasingPoisonThisFrame) poisonInertia = Mathf.MoveTowards(poisonInertia, 0.1f, Time.deltaTime * 0.5f);
            increasingDrunknessThisFrame = increasingPoisonThisFrame = false;
        }
    }
}

public enum CauseOfDeath { Unknown, Bludgeoning, Blast, Crushing }

public enum ScreenShakeType { Small, Big }

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public bool canDie = true;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public float stunNormalizedTimer;

    public void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead) return;
        // The game scales the stun time by the enemy type's stun multiplier; this stub uses the
        // time as given.
        stunNormalizedTimer = setToStunned ? setToStunTime : 0f;
        if (setToStunned) Engine.Print($"{enemyType.enemyName} stunned for {setToStunTime:0.##} s");
    }

    // An enemy that cannot die is only removed when overrideDestroy asks for it.
    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (isEnemyDead || (!enemyType.canDie && !overrideDestroy)) return;
        isEnemyDead = true;
        stunNormalizedTimer = 0f;
        Engine.Print($"{enemyType.enemyName} {(overrideDestroy ? "destroyed" : "killed")}");
        if (overrideDestroy) Destroy(gameObject);
    }

    void Update() => stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime);
}

public class CentipedeAI : EnemyAI { public PlayerControllerB clingingToPlayer; }
public class ForestGiantAI : EnemyAI { }
public class RadMechAI : EnemyAI { }

// Sits on an enemy's collider child and passes hits on to the enemy.
public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
    {
        if (!mainScript || mainScript.isEnemyDead) return false;
        // In the game a hit is passed to the enemy's own hit handling, which each kind of enemy
        // decides; here the force comes straight off enemyHP.
        mainScript.enemyHP -= force;
        Engine.Print($"{mainScript.enemyType.enemyName} hit (force {force}), HP {mainScript.enemyHP}");
        if (mainScript.enemyHP <= 0) mainScript.KillEnemyOnOwnerClient();
        return true;
    }
}

public class Landmine : NetworkBehaviour
{
    // Kills players inside killRange, damages those inside damageRange, and kills enemies inside killRange.
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f,
        int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false)
    {
        // spawnExplosionEffect, physicsForce, overridePrefab and goThroughCar are ignored here, so
        // no effect is shown and nothing is pushed.
        Engine.Print($"explosion at {explosionPosition}");
        foreach (var p in FindObjectsByType<PlayerControllerB>(FindObjectsSortMode.None).OrderBy(p => p.playerClientId))
        {
            float d = Vector3.Distance(p.transform.position, explosionPosition);
            if (d < killRange) p.KillPlayer((p.transform.position - explosionPosition).normalized * 20f, true, CauseOfDeath.Blast);
            else if (d < damageRange) p.DamagePlayer(nonLethalDamage, true, true, CauseOfDeath.Blast);
        }
        foreach (var e in FindObjectsByType<EnemyAI>(FindObjectsSortMode.None))
            if (Vector3.Distance(e.transform.position, explosionPosition) < killRange) e.KillEnemyOnOwnerClient();
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public string[] controlTips = new string[0];
    public float flashFilter;

    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        controlTips = allLines ?? new string[0];
        // The game shows these lines on screen; this stub only prints them.
        Engine.Print("control tips: " + (controlTips.Length > 0 ? string.Join(" | ", controlTips) : "(none)"));
    }

    public void ShakeCamera(ScreenShakeType shakeType) => Engine.Print($"camera shake: {shakeType}");

    public void UpdateHealthUI(int health, bool hurtPlayer = true) => Engine.Print($"health shown: {health}{(hurtPlayer ? " (hurt)" : "")}");
}

public class WalkieTalkie : GrabbableObject
{
    // No walkie-talkie is in the world, so nothing is heard over one.
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f) { }
}
