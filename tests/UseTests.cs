/*
 * Checks the mod's items in play: swings and squeaks, held and drop sounds, throws, step pads,
 * heavy drops, lights, music and a moving mouth. Each test spawns an item through World.Spawn,
 * which first resets the shared world and clears Engine.Printed. It then drives the host with text
 * commands through Do and checks component state, or checks printed lines through Said and Count.
 * Assertions on printed lines therefore only see output from after the latest reset.
 */
using static World;
using System.Collections.Generic;
using System.Linq;
using LootModExample;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class UseTests
{
    /// <summary>
    /// Returns component T from the spawn prefab of the first listed item whose itemName matches;
    /// First throws when no item has that name.
    /// </summary>
    static T Donor<T>(string name) => StartOfRound.Instance.allItemsList.itemsList.First(i => i.itemName == name).spawnPrefab.GetComponent<T>();
    /// <summary>
    /// Compares vertex snapshots with exact equality; Zip pairs elements only up to the shorter
    /// array's length.
    /// </summary>
    static bool Same(Vector3[] a, Vector3[] b) => a.Zip(b).All(p => p.First == p.Second);
    /// <summary>
    /// Single throws unless exactly one EnemyAI exists, so it relies on World.Spawn having
    /// destroyed earlier enemies before the enemy command runs.
    /// </summary>
    static EnemyAI Enemy(string kind = "plain") { Do("enemy " + kind); return Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None).Single(); }

    [Fact]
    public void SwingsHitWithTheConfiguredForceAndHurtPlayersWhileSqueakHitsDoNothing()
    {
        World.Spawn("Frying_Pan", hold: true);
        var bug = Enemy();
        Do("use");
        Assert.Equal(0, bug.enemyHP); // 3 HP - HitForce 3
        // The same swing also reaches the other player, who goes from 100 to 80.
        Assert.Equal(80, GameWorld.Other.health);

        World.Spawn("Squeaky_Hammer", hold: true);
        bug = Enemy();
        Do("use");
        // The hammer only squeaks: the bug keeps its 3 HP, the other player keeps 100 and no hit
        // is printed.
        Assert.True(World.Said("PlushieSqueeze"));
        Assert.False(World.Said("Hoarding bug hit"));
        Assert.Equal(3, bug.enemyHP);
        Assert.Equal(100, GameWorld.Other.health);
    }

    [Fact]
    public void EveryNthWeaponLandsOnlyEveryNthHitAndProtectedPlayersAreNotHurt()
    {
        World.Spawn("Rubber_Chicken", hold: true);
        var bug = Enemy();
        var hp = new List<int>();
        // HP after each of four uses reads 3, 3, 2, 2: the first two swings do nothing, the third
        // takes 1 HP and the fourth does nothing again.
        for (int i = 0; i < 4; i++) { Do("use"); hp.Add(bug.enemyHP); }
        Assert.Equal(new[] { 3, 3, 2, 2 }, hp);

        // Each case pairs a setup, run after the pan is in hand, with the other player's expected
        // health: no protection gives 80, while a centipede clinging to them or an animation with
        // an enemy keeps them at 100.
        foreach (var (protect, health) in new (System.Action, int)[]
                 {
                     (() => { }, 80),
                     (() => ((CentipedeAI)Enemy("centipede")).clingingToPlayer = GameWorld.Other, 100),
                     (() => GameWorld.Other.inAnimationWithEnemy = true, 100),
                 })
            try
            {
                // Spawn resets health but not inAnimationWithEnemy, which the finally clears so
                // later passes start unprotected.
                World.Spawn("Frying_Pan", hold: true);
                protect();
                Do("use");
                Assert.Equal(health, GameWorld.Other.health);
            }
            finally { GameWorld.Other.inAnimationWithEnemy = false; }
    }

    [Fact]
    public void DonorHeldSoundPlaysWhileHeldQuieterAndMuffledInAPocketAndMakesNoise()
    {
        // After a second in hand, the toy plays the Toy robot donor's grabAudio at volume 1 and
        // reports noise at range 20, loudness 0.6.
        var toy = World.Spawn("Clockwork_Soldier", hold: true);
        var audio = toy.GetComponent<AudioSource>();
        Host.Wait(1);
        Assert.True(audio.isPlaying);
        Assert.Same(Donor<AnimatedItem>("Toy robot").grabAudio, audio.clip);
        Assert.Equal(1f, audio.volume);
        Assert.True(World.Said("range 20, loudness 0.6"));
        // In a pocket the volume halves to 0.5, the noise halves to range 10, loudness 0.3, and a
        // low-pass filter below 5000 Hz muffles it.
        Do("pocket", "wait 1");
        Assert.True(audio.isPlaying);
        Assert.Equal(0.5f, audio.volume);
        var lp = toy.GetComponent<AudioLowPassFilter>();
        Assert.True(lp.enabled && lp.cutoffFrequency < 5000f);
        Assert.True(World.Said("range 10, loudness 0.3"));
        Do("equip", "drop");
        Assert.False(audio.isPlaying);
    }

    [Fact]
    public void SoundsFolderHeldClipWindsDownAfterTheDrop()
    {
        var lamp = World.Spawn("Lava_Lamp", hold: true);
        var audio = lamp.GetComponent<AudioSource>();
        Host.Wait(2);
        Assert.Equal("held1", audio.clip.name);
        Do("drop");
        // Samples volume and pitch at the drop and every 0.25 s for one second; each sample must
        // be lower than the last in both, with volume still above zero, and a second later the
        // sound has stopped.
        var fade = new List<(float vol, float pitch)> { (audio.volume, audio.pitch) };
        for (int i = 0; i < 4; i++) { Host.Wait(0.25f); fade.Add((audio.volume, audio.pitch)); }
        for (int i = 1; i < fade.Count; i++)
        {
            Assert.True(fade[i].vol < fade[i - 1].vol && fade[i].pitch < fade[i - 1].pitch, string.Join(" ", fade));
            Assert.True(fade[i].vol > 0f);
        }
        Host.Wait(1);
        Assert.False(audio.isPlaying);
    }

    [Fact]
    public void PlayAndSqueezeItemsMakeTheirSoundWithASquash()
    {
        World.Spawn("Toy_Piano", hold: true);
        Do("use");
        // Any of the three use clips passes, since the clip is picked among use1 to use3.
        Assert.Contains(Engine.Printed, l => l.StartsWith("[sound] Scrapalooza_Toy_Piano") && (l.EndsWith("use1") || l.EndsWith("use2") || l.EndsWith("use3")));
        Assert.True(World.Said("range 20, loudness 0.8"));

        var duck = World.Spawn("Rubber_Duck", hold: true);
        // The rest scale taken before the squeeze must differ right after it and come back within
        // a second.
        var rest = duck.transform.localScale;
        Do("use");
        Assert.True(World.Said("[sound] Scrapalooza_Rubber_Duck(Clone): PlushieSqueeze"));
        Assert.NotEqual(rest, duck.transform.localScale);
        Do("wait 1");
        Assert.Equal(rest, duck.transform.localScale);
    }

    [Fact]
    public void AStepPadSquashesAndFartsWhenWalkedOver()
    {
        var mat = World.Spawn("Whoopie_Mat");
        var rest = mat.transform.localScale;
        Do("walk 0 1.3");
        Assert.Contains(Engine.Printed, l => l.StartsWith("[sound] Scrapalooza_Whoopie_Mat") && l.Contains("Fart"));
        Assert.NotEqual(rest, mat.transform.localScale);
        Do("wait 1");
        Assert.Equal(rest, mat.transform.localScale);
    }

    [Fact]
    public void AQThrowItemIsThrownWithQAndSoundsOnLanding()
    {
        var duck = World.Spawn("Rubber_Duck", hold: true);
        // 0.2 s after the throw the duck has left the hand and has not squeaked, because the sound
        // waits for the landing.
        Do("q", "wait 0.2");
        Assert.False(duck.isHeld);
        Assert.False(World.Said("PlushieSqueeze"));
        Do("wait 2");
        // After landing it lies more than 3 units along z from where the player stands.
        Assert.True(duck.transform.position.z > 3f, duck.transform.position.ToString());
        Assert.True(World.Said("[sound] Scrapalooza_Rubber_Duck(Clone): PlushieSqueeze"));
    }

    [Fact]
    public void ABagHitWhileLyingRocksPlaysAHitSoundAndMakesNoise()
    {
        var bag = World.Spawn("Sandbag");
        var rest = bag.transform.rotation;
        // The bag is item 1 and the pan item 2, so grab 2 picks up the pan, and looking down 40
        // aims the swing at the bag on the floor.
        Do("spawn Frying_Pan", "wait 1", "grab 2", "look 0 40", "use", "wait 0.1");
        Assert.NotEqual(rest, bag.transform.rotation);
        Assert.True(World.Said("[sound] Scrapalooza_Sandbag(Clone): PlushieSqueeze"));
        Assert.True(World.Said("range 22, loudness 1"));
        Do("wait 3");
        // The rocking settles back to the resting rotation within three seconds.
        Assert.Equal(rest, bag.transform.rotation);
    }

    /// Holds a Sandbag at the ledge's edge (its top is 2.5 m up) or on the floor, an enemy where it will land.
    static (EnemyAI, Vector3) DropSandbag(bool fromLedge, string kind)
    {
        World.Spawn("Sandbag", hold: true);
        if (fromLedge) World.Me.transform.position = new Vector3(-8f, 2.5f, 6.8f);
        Do("wait 0.1");
        // The point under the held bag, dropped to the floor, is where the enemy is placed so that
        // the bag lands on it.
        var spot = World.Me.currentlyHeldObjectServer.transform.position;
        spot.y = 0f;
        var enemy = GameWorld.SpawnEnemy(kind, spot);
        Do("drop");
        return (enemy, spot);
    }

    [Fact]
    public void AHeavyDropShakesMakesNoiseAndDustAndFromTheLedgeCrushesWhatIsUnderIt()
    {
        var (bug, spot) = DropSandbag(true, "plain");
        // Moving the player onto the landing spot after the drop lets the falling bag crush them
        // too, printed as Player 0 dying.
        World.Me.transform.position = spot;
        Do("wait 1");
        Assert.True(World.Said("camera shake"));
        Assert.True(World.Said("range 25, loudness 1"));
        Assert.Contains(Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None), p => p.isPlaying);
        Assert.True(bug.isEnemyDead);
        Assert.True(World.Said("Player 0 died (Crushing)"));
    }

    [Fact]
    public void ShortFallsGiantsAndMechsAreNotCrushed()
    {
        // A floor drop onto a plain enemy, then ledge drops onto a giant and a mech; each still
        // makes range-25 noise but kills neither the enemy nor the player.
        foreach (var (fromLedge, kind) in new[] { (false, "plain"), (true, "giant"), (true, "mech") })
        {
            var (enemy, _) = DropSandbag(fromLedge, kind);
            Do("wait 1.5");
            Assert.True(World.Said("range 25"), kind);
            // enemy && uses Unity's object truth test, so a destroyed enemy fails here.
            Assert.True(enemy && !enemy.isEnemyDead, kind);
            Assert.False(World.Me.isPlayerDead, kind);
        }
    }

    [Fact]
    public void OldLightFlickersAndLightsTakeTheirDonorsBulbsAndBatterySettings()
    {
        FlashlightItem light = null;
        // light is left holding the Old_Lantern from the last pass, which the flicker check below
        // samples.
        foreach (var (id, donorName) in new[] { ("Laser_Measure", "Laser pointer"), ("Old_Lantern", "Flashlight") })
        {
            light = (FlashlightItem)World.Spawn(id, hold: true);
            var donor = Donor<FlashlightItem>(donorName);
            Assert.True(light.itemProperties.requiresBattery);
            Assert.Equal(donor.itemProperties.batteryUsage, light.itemProperties.batteryUsage);
            Assert.Equal(donor.itemProperties.toolTips, light.itemProperties.toolTips);
            Do("use");
            Assert.True(light.flashlightBulb.enabled && light.flashlightBulbGlow.enabled, id);
            Assert.Equal(donor.flashlightBulb.color, light.flashlightBulb.color);
        }
        var seen = new HashSet<float>();
        // One hundred samples 0.05 s apart must give more than ten distinct intensities, each
        // between 0.01 and 0.01 below the Flashlight donor's intensity.
        for (int i = 0; i < 100; i++) { Do("wait 0.05"); seen.Add(light.flashlightBulb.intensity); }
        Assert.True(seen.Count > 10);
        Assert.All(seen, v => Assert.InRange(v, 0.01f, Donor<FlashlightItem>("Flashlight").flashlightBulb.intensity - 0.01f));
    }

    [Fact]
    public void BoomboxUseTogglesItsOwnMusic()
    {
        var box = (BoomboxItem)World.Spawn("Cassette_Boombox", hold: true);
        Do("use", "wait 1");
        Assert.True(box.boomboxAudio.isPlaying);
        Assert.Contains(box.boomboxAudio.clip.name, new[] { "music1", "music2" });
        Do("use");
        Assert.False(box.boomboxAudio.isPlaying);
        Assert.True(World.Said("music off"));
    }

    [Fact]
    public void GunClicksOncePerShot()
    {
        World.Spawn("Cap_Gun", hold: true);
        // Releasing between uses makes each press a separate shot, so exactly two ShotgunNoAmmo
        // lines are expected.
        Do("use", "release", "use", "release");
        Assert.Equal(2, Count("ShotgunNoAmmo"));
    }

    [Fact]
    public void DropsPlayARandomOneOfTheItemsDropClips()
    {
        World.Spawn("Giant_Die", hold: true);
        Engine.Printed.Clear();
        // Each pass drops the die, waits and grabs item 1 back, giving sixteen drop sounds.
        for (int i = 0; i < 16; i++) Do("drop", "wait 1", "grab 1");
        // The text after ": " in a sound line is the clip name.
        var heard = Engine.Printed.Where(l => l.StartsWith("[sound] Scrapalooza_Giant_Die")).Select(l => l.Split(": ")[1]).ToList();
        Assert.Equal(16, heard.Count);
        Assert.Equal(new[] { "drop1", "drop2" }, heard.Distinct().OrderBy(c => c));
    }

    [Fact]
    public void ATalkersMouthMovesWithItsDropSound()
    {
        var fish = World.Spawn("Singing_Fish", hold: true);
        // The rest vertices are taken after a second in hand; during fifty 0.02 s steps after the
        // drop any change counts, and a second later the mesh must match rest again.
        var mesh = fish.GetComponent<MeshFilter>().mesh;
        Do("wait 1");
        var rest = mesh.vertices;
        Do("drop");
        bool moved = false;
        for (int i = 0; i < 50; i++) { Do("wait 0.02"); moved |= !Same(mesh.vertices, rest); }
        Assert.True(moved);
        Do("wait 1");
        Assert.True(Same(mesh.vertices, rest));
    }
}
