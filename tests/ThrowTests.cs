/*
 * Throws and hits loot items and checks where and how they land. Throw spawns an item in hand,
 * optionally walks, uses it and waits 2 s. The tests cover the die's rolled face, the soldier's
 * landing noise, dart hits and sticking, the mug's explosion roll and radii, the beach ball's
 * spin, the cushion's sound, and ThrowArc.Simulate's end point and normal. The last tests check
 * that the die face and mug roll depend only on the object and the spot it lands on.
 */
using System.Linq;
using System.Text.RegularExpressions;
using LootMod;
using LootModExample;
using UnityEngine;
using Xunit;

public class ThrowTests
{
    /// <summary>
    /// Vectors are compared by the length of their difference, with a default tolerance of 0.05.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual, float tol = 0.05f) =>
        Assert.True((expected - actual).magnitude < tol, $"expected {expected}, got {actual}");

    static GrabbableObject Throw(string id, string walkTo = null)
    {
        var g = World.Spawn(id, hold: true);
        if (walkTo != null) Assert.True(Host.Do("walk " + walkTo));
        Assert.True(Host.Do("use"));
        Host.Wait(2f);
        return g;
    }

    [Fact]
    public void ThrownDieLandsOnTheFaceItRolled()
    {
        GrabbableObject die = null;
        int face = 0;
        for (int i = 0; i < 6 && face == 0; i++) // face 0 is upright: look for a tilted one
        {
            // Each try starts 1 m further back, because the face depends on where the die lands.
            die = Throw("Giant_Die", walkTo: $"0 {-i}");
            face = int.Parse(Regex.Match(Engine.Printed.Last(l => l.Contains("Giant Die landed: face")), @"face (\d)").Groups[1].Value);
        }
        var faces = new[] { new Vector3(0, 0, 0), new(90, 0, 0), new(180, 0, 0), new(-90, 0, 0), new(0, 0, 90), new(0, 0, -90) };
        // Undoing the face's Euler rotation gives the die's local axis that should point up. For
        // face 4, (0, 0, 90), that axis is rotated by -90° about z.
        var upSide = Quaternion.Inverse(Quaternion.Euler(faces[face])) * Vector3.up;
        Near(Vector3.up, die.transform.rotation * upSide);
        // The die lands 5 to 6.5 m ahead of the thrower and rests at a height of 0.15.
        Assert.InRange(die.transform.position.z - World.Me.transform.position.z, 5f, 6.5f);
        Assert.Equal(0.15f, die.transform.position.y, 0.02f);
    }

    [Fact]
    public void ThrownSoldierMakesANoiseWhereItLands()
    {
        var soldier = World.Spawn("Clockwork_Soldier", hold: true);
        int before = RoundManager.Instance.noises.Count;
        Host.Do("use");
        Host.Wait(2f);
        // Among the noises added by the throw, the landing one is picked out by its 15 m range.
        var landing = RoundManager.Instance.noises.Skip(before).Single(n => n.range == 15f);
        Near(soldier.transform.position, landing.position);
        Assert.True(soldier.transform.position.z > 4f);
    }

    [Fact]
    public void ThrownDartHitsTheEnemyAndThePlayerItPassesOnceAndSticksInTheWall()
    {
        var dart = World.Spawn("Lawn_Dart", hold: true);
        Host.Do("enemy");
        var bug = Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None).Single();
        Host.Do("use");
        Host.Wait(2f);
        // The dart takes the bug to 2 HP and the other player to 80, and leaves the thrower
        // unharmed.
        Assert.Equal(2, bug.enemyHP);
        Assert.Equal(80, GameWorld.Other.health);
        Assert.Equal(100, World.Me.health);

        Host.Do("grab 1");
        Host.Do("walk 0 8");
        Host.Do("use");
        Host.Wait(2f);
        var p = dart.transform.position;
        // Thrown from z 8, the dart sticks in the wall short of z 12, pointing forward and
        // slightly down.
        Assert.True(p.z > 11.4f && p.z < 11.75f && p.y > 0.5f, p.ToString());
        var along = dart.transform.rotation * Vector3.forward;
        Assert.True(along.z > 0.9f && along.y < -0.1f && Mathf.Abs(along.x) < 0.01f, along.ToString());
    }

    [Fact]
    public void DartInTheFloorLeansAlongItsFlight()
    {
        var dart = Throw("Lawn_Dart");
        Assert.Equal(0.04f, dart.transform.position.y, 0.02f);
        float pitch = 55f * Mathf.Deg2Rad; // a level throw lands shallower than 55°, so it is raised to 55
        // With a 55° pitch, forward is about (0, -0.819, 0.574).
        Near(new Vector3(0, -Mathf.Sin(pitch), Mathf.Cos(pitch)), dart.transform.rotation * Vector3.forward);
    }

    [Fact]
    public void MugExplodesOnLandingWhenItsRollSaysSoKillingAndDamagingWithinTheConfigRadii()
    {
        for (int i = 0; ; i++)
        {
            Assert.True(i < 8, "no mug exploded");
            var mug = (StunGrenadeItem)Throw("Suspicious_Mug", walkTo: "0 -0.5");
            // Unity's bool conversion is false for a destroyed object, so a mug that still exists
            // did not explode and its roll must say so.
            if (mug)
            {
                Assert.False(ExplosiveHit.ThrowRoll(mug));
                Assert.False(World.Said("explosion"));
                continue;
            }
            // Lands at z ≈ 5.2: player 1 (z 2.5) is inside 3 m, player 0 (z -0.5) inside 6.5 m; both beyond the manifest's 2 and 5.
            Assert.True(World.Said("Player 1 died (Blast)"));
            // Player 0 takes damage but survives with 50 health.
            Assert.Equal(50, World.Me.health);
            return;
        }
    }

    [Fact]
    public void MugExplodesOnAboutOneHitInSevenButNeverInHand()
    {
        var held = World.Spawn("Suspicious_Mug", hold: true).GetComponent<ExplosiveHit>();
        // While held, none of 50 hits sets the mug off.
        for (int i = 0; i < 50; i++) Assert.False(held.Hit(1, Vector3.forward, GameWorld.Other));
        World.Me.transform.position = new Vector3(50, 0, 50);
        for (int i = 0; i < 30; i++) Host.Do("spawn Suspicious_Mug 40");
        Host.Wait(1f);
        World.Me.transform.position = Vector3.zero;
        int hits = 0;
        var mugs = Host.Items().Where(g => !g.isHeld).ToArray();
        foreach (var mug in mugs)
            while (mug.GetComponent<LootTag>() is { exploded: false } && hits < 3000)
            {
                hits++;
                Assert.True(mug.GetComponent<ExplosiveHit>().Hit(1, Vector3.forward, World.Me));
            }
        Host.Wait(0.1f);
        Assert.Equal(30, mugs.Length);
        Assert.Equal(30, Engine.Printed.Count(l => l.StartsWith("explosion at")));
        Assert.All(mugs, m => Assert.False(m));
        // The test accepts an average of 3 to 15 hits per mug across the 30 mugs.
        Assert.InRange(hits / 30f, 3f, 15f);
    }

    [Fact]
    public void KickedBeachBallSpinsWhileItFlies()
    {
        var ball = World.Spawn("Beach_Ball");
        var start = ball.transform.position;
        var rots = new Quaternion[4];
        Host.Do("kick 1");
        // Four rotations taken 0.04 s apart must each differ from the last by more than 1°.
        for (int i = 0; i < rots.Length; i++) { rots[i] = ball.transform.rotation; Host.Wait(0.04f); }
        for (int i = 1; i < rots.Length; i++) Assert.True(Quaternion.Angle(rots[i - 1], rots[i]) > 1f);
        Host.Wait(1f);
        Assert.True(ball.transform.position.z - start.z > 2f);
    }

    [Fact]
    public void TouchedJumboCushionFarts()
    {
        World.Spawn("Jumbo_Whoopie_Cushion");
        Host.Do("kick 1");
        // The sound line must come from the cushion's object and name one of Fart1 to Fart3.
        Assert.Contains(Engine.Printed, l => Regex.IsMatch(l, @"^\[sound\] Scrapalooza_Jumbo_Whoopie_Cushion.*: Fart[123]"));
    }

    [Theory]
    [InlineData(0f, 1.4f, 8.6f, 0f, 0f, 1f, 0f, 0f, -1f)] // the wall at z 12
    [InlineData(0f, 1.4f, 0.6f, 0f, 0f, 1f, 0f, 1f, 0f)] // the floor
    [InlineData(150f, 1f, 0f, 0f, 1f, 0f, 0f, 0f, 0f)] // off the floor's edge: nothing within 4 s
    public void ArcEndsOnTheFirstSurfaceWithItsNormalOrAfter4s(float x, float y, float z, float dx, float dy, float dz, float nx, float ny, float nz)
    {
        World.Reset();
        var path = ThrowArc.Simulate(new Vector3(x, y, z), new Vector3(dx, dy, dz), out var end, out var normal, out var impact);
        var n = new Vector3(nx, ny, nz);
        Near(n, normal, 1e-3f);
        Near(end, path[^1], 1e-4f);
        // With no surface, the path runs the full 4 s, which the test expects as 200 to 202
        // points.
        if (n == Vector3.zero) { Assert.InRange(path.Count, 200, 202); return; }
        Assert.True(path.Count < 201);
        // The impact direction must point into the surface.
        Assert.True(Vector3.Dot(impact, n) < 0);
        // A point 0.1 m behind the end lies inside a layer-8 collider, yet nothing on layer 8 is
        // within 0.04 m of the end, so the arc stops just off the surface.
        var box = Physics.OverlapSphere(end - n * 0.1f, 0.01f);
        Assert.Contains(box, c => c.gameObject.layer == 8);
        Assert.DoesNotContain(Physics.OverlapSphere(end, 0.04f), c => c.gameObject.layer == 8);
    }

    [Fact]
    public void DieFaceAndMugRollAreFixedPerObjectAndSpotAndVaryAcrossSpots()
    {
        var die = World.Spawn("Giant_Die");
        Host.Do("spawn Suspicious_Mug 40");
        var mug = (StunGrenadeItem)Host.Items()[1];
        var tag = die.GetComponent<LootTag>();
        (Quaternion face, bool roll) At(float x, float z)
        {
            // The die and mug are moved to the same spot; Dice.Land fills pendingRot and ThrowRoll
            // is read at that spot.
            die.transform.position = mug.transform.position = new Vector3(x, 0.1f, z);
            Dice.Land(die);
            return (tag.pendingRot.Value, ExplosiveHit.ThrowRoll(mug));
        }
        // 16 spots, with x running from 1.05 in steps of 0.5 and z from -3 in steps of 0.75.
        var spots = Enumerable.Range(0, 16).Select(i => (x: i * 0.5f + 1.05f, z: i * 0.75f - 3f)).ToArray();
        var first = spots.Select(s => At(s.x, s.z)).ToArray();
        for (int i = 0; i < spots.Length; i++)
        {
            Assert.Equal(first[i], At(spots[i].x, spots[i].z));
            Assert.Equal(first[i], At(spots[i].x + 0.05f, spots[i].z)); // same quarter unit
        }
        // Across the spots, more than two faces appear and both roll outcomes occur.
        Assert.True(first.Select(f => f.face).Distinct().Count() > 2);
        Assert.Contains(first, f => f.roll);
        Assert.Contains(first, f => !f.roll);
    }

    [Fact]
    public void DartPassingATargetTwiceInOneThrowHitsItOnceAndSparesTheThrower()
    {
        var dart = World.Spawn("Lawn_Dart", hold: true);
        Host.Do("enemy");
        var bug = Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None).Single();
        var tag = dart.GetComponent<LootTag>();
        // The thrower is set directly so the check can spare that player.
        tag.thrower = World.Me;
        for (int i = 0; i < 2; i++)
        {
            // Each pair of calls sweeps the segment from z -1 to 4 and back. Two rounds still
            // leave one hit per target.
            DartHit.Check(dart, tag, new Vector3(0, 1, -1), new Vector3(0, 1, 4));
            DartHit.Check(dart, tag, new Vector3(0, 1, 4), new Vector3(0, 1, -1));
        }
        Assert.Equal(2, bug.enemyHP);
        Assert.Equal(80, GameWorld.Other.health);
        Assert.Equal(100, World.Me.health);
    }
}
