/*
 * Drives items through simulated time to check the phone's ring timer, the extinguisher's spray
 * and tank, the drinks, the singing fish, floppy meshes, ship facing across save and load, and the
 * sandbag hit relay. Host.Wait advances frames, and Until polls a condition in 0.02 s steps.
 * AsClient switches the single process into the client role and back, re-registering message
 * handlers afterwards. Deliver writes a named message carrying a network object id and a vector,
 * in the order the handlers read them.
 */
using static World;
using System;
using System.Collections.Generic;
using System.Linq;
using LootMod;
using LootModExample;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class StateTests
{
    /// <summary>
    /// The item that Host.Items lists last, which these tests use as the one most recently spawned
    /// or loaded.
    /// </summary>
    static GrabbableObject Last => Host.Items().Last();
    static float Yaw(GrabbableObject g) => g.transform.eulerAngles.y;
    /// <summary>
    /// The largest distance between matching vertices; Zip stops at the shorter array.
    /// </summary>
    static float Moved(Vector3[] a, Vector3[] b) => a.Zip(b, Vector3.Distance).Max();

    /// Runs frames until done() holds; false when max seconds pass first.
    static bool Until(Func<bool> done, float max)
    {
        // done is checked before each wait, so a condition that already holds costs no time. With
        // max 123 this makes up to about 6150 steps, and the check after the loop catches a
        // condition that turned true on the final step.
        for (float t = 0; t < max; t += 0.02f) { if (done()) return true; Host.Wait(0.02f); }
        return done();
    }

    static void AsClient(Action act)
    {
        Do("client");
        try { act(); }
        finally { Do("host"); ItemNet.RegisterAll(); }
    }

    static void Deliver(string msg, ulong to, ulong id, Vector3 v)
    {
        // 64 bytes is enough for a ulong (8 bytes) and a Vector3 (12 bytes). The using disposes
        // the Temp allocation.
        using var w = new FastBufferWriter(64, Allocator.Temp);
        // The id is written before the vector, matching the read order in the tank handler used in
        // the extinguisher test.
        w.WriteValueSafe(id);
        w.WriteValueSafe(v);
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(msg, to, w);
    }

    [Fact]
    public void PhoneRingsEveryFewMinutesHangsUpAndIsMuffledInAPocket()
    {
        var phone = World.Spawn("Novelty_Cell_Phone", 40, hold: true);
        var screen = phone.GetComponentsInChildren<Light>(true).Single(l => l.name == "ScreenLight");
        // The screen light is on in hand and off once the phone is pocketed.
        Assert.True(screen.enabled);
        Do("pocket");
        Assert.False(screen.enabled);
        // No ring is heard in the first 58 s, but one must come within a further 123 s, so the
        // first ring falls between 58 and 181 s.
        Host.Wait(58);
        Assert.False(World.Said("AlarmBell"));
        Assert.True(Until(() => World.Said("AlarmBell"), 123));
        Host.Wait(5);
        // While pocketed, every ring line is muffled at volume 0.55, and 5 s give two or three of
        // them.
        Assert.InRange(Count("AlarmBell (muffled) vol 0.55"), 2, 3);
        Assert.Equal(Count("AlarmBell"), Count("AlarmBell (muffled) vol 0.55"));

        Do("equip");
        Engine.Printed.Clear();
        // Back in hand, the next ring must come within 181 s and play unmuffled at volume 1 with a
        // hang-up control tip.
        Assert.True(Until(() => World.Said("AlarmBell"), 181));
        var ring = phone.GetComponents<AudioSource>().Single(a => a.clip && a.clip.name == "AlarmBell");
        Assert.True(ring.isPlaying && ring.volume == 1f);
        Assert.Equal(new[] { "Hang up : [LMB]" }, HUDManager.Instance.controlTips);
        Do("use");
        Assert.False(ring.isPlaying);
        Assert.True(World.Said("RemoteClick"));
        Assert.Empty(HUDManager.Instance.controlTips);
        Host.Wait(4);
        // After hanging up, 4 s pass with no further ring.
        Assert.Equal(1, Count("AlarmBell"));
    }

    [Fact]
    public void ExtinguisherSpraysStunsDrainsSyncsAndKeepsItsTankInTheShip()
    {
        var can = World.Spawn("Fire_Extinguisher", 60, hold: true);
        Do("enemy", "use");
        var audio = can.GetComponent<AudioSource>();
        Assert.True(World.Said("WeedKillerSpray") && audio.loop && audio.isPlaying);
        // One stun must be reported after 3.7 s of spraying and a second after a further 1.2 s.
        Host.Wait(3.7f);
        Assert.Equal(1, Count("Hoarding bug stunned"));
        Host.Wait(1.2f);
        Assert.Equal(2, Count("Hoarding bug stunned"));
        Do("release");
        Assert.False(audio.isPlaying);

        // Dropping, saving and loading sends the tank level through the save data, so the can is
        // fetched again as the newly loaded object.
        Do("drop", "wait 1", "save", "load");
        can = Last;
        var sent = new List<(ulong id, Vector3 v)>();
        AsClient(() =>
        {
            // On the client, every tank message is recorded. The grab index is the item count,
            // which selects the last item.
            NetworkManager.Singleton.CustomMessagingManager.RegisterNamedMessageHandler("Scrapalooza.Tank",
                (_, r) => { r.ReadValueSafe(out ulong id); r.ReadValueSafe(out Vector3 v); sent.Add((id, v)); });
            Do($"grab {Host.Items().Length}", "use", "wait 1", "release");
        });
        // Ownership goes back to client id 0, the server's own id in Netcode, before the test
        // checks that exactly one tank message arrived for this can.
        can.NetworkObject.ChangeOwnership(0);
        Assert.Equal(can.NetworkObjectId, sent.Single().id);
        Assert.InRange(sent.Single().v.x, 14f, 14.1f); // 20 s less about 4.9 s before the save and 1 s now

        Engine.Printed.Clear();
        // About 14 s of tank remain, so after 13.5 s of spraying it is not yet empty and after
        // 14.5 s it is.
        Do("use", "wait 13.5");
        Assert.False(World.Said("WeedKillerEmpty"));
        Do("wait 1");
        Assert.True(World.Said("WeedKillerEmpty"));
        Assert.False(can.GetComponent<AudioSource>().isPlaying);
    }

    [Fact]
    public void DrinkIsDrunkOnceThenEmptyAndStaysEmptyInTheShip()
    {
        var can = World.Spawn("Energy_Drink", 50, hold: true);
        World.Me.sprintMeter = 0.1f;
        // One drink sets sprint to 1 and lowers the value from 50 to 20, and a second use only
        // plays the empty-can sound.
        Do("use", "wait 2");
        Assert.Equal(20, can.scrapValue);
        Assert.Equal(1f, World.Me.sprintMeter);
        Assert.True(World.Said("JugSlosh"));
        Do("use");
        Assert.True(World.Said("ShakeEmptyCan"));

        // After saving and loading, the can stays empty: using it leaves sprint at 0.1 and the
        // value at 20.
        Do("drop", "wait 1", "save", "load", $"grab {Host.Items().Length}");
        Engine.Printed.Clear();
        World.Me.sprintMeter = 0.1f;
        Do("use", "wait 2");
        Assert.True(World.Said("ShakeEmptyCan"));
        Assert.False(World.Said("JugSlosh"));
        Assert.Equal((20, 0.1f), (Last.scrapValue, World.Me.sprintMeter));
    }

    [Fact]
    public void TalkerSpeaksWhileHeldMovingMouthAndEyesAndIsMuffledInAPocket()
    {
        var fish = World.Spawn("Singing_Fish", 80, hold: true);
        // The fish stays silent for the first 58 s. The mesh vertices and eye rotation are
        // captured before it first talks, to measure movement against.
        Host.Wait(58);
        Assert.False(World.Said(": talk"));
        var mesh = fish.GetComponent<MeshFilter>().mesh;
        var eye = fish.transform.Find("Part_Eye_L");
        var (shut, ahead) = (mesh.vertices, eye.localRotation);
        Assert.True(Until(() => World.Said(": talk"), 123));
        float mouth = 0, eyes = 0;
        // 40 samples of 0.02 s cover 0.8 s of talk, keeping the largest vertex shift and eye turn
        // seen.
        for (int i = 0; i < 40; i++)
        {
            Host.Wait(0.02f);
            mouth = Math.Max(mouth, Moved(mesh.vertices, shut));
            eyes = Math.Max(eyes, Quaternion.Angle(eye.localRotation, ahead));
        }
        Assert.True(mouth > 0.01f, $"mouth moved {mouth}");
        Assert.True(eyes > 10f, $"eyes turned {eyes}");
        Assert.DoesNotContain(Engine.Printed, l => l.Contains(": talk") && l.Contains("muffled"));

        Do("pocket");
        Engine.Printed.Clear();
        Assert.True(Until(() => World.Said(": talk"), 181));
        // In a pocket, talk lines end with a muffled volume of 0.6.
        Assert.Contains(Engine.Printed, l => l.Contains(": talk") && l.EndsWith("(muffled) vol 0.6"));
        Do("equip", "drop", "wait 1");
        Assert.Contains(Engine.Printed, l => l.EndsWith(": ToyCubeDrop"));
    }

    [Fact]
    public void FloppyItemsBendWithMotionAndFishPartsBobSpinSwingAndSpring()
    {
        World.Spawn("Rubber_Chicken", 30, hold: true);
        // 5 s let the chicken settle, so any bend afterwards comes from walking.
        Host.Wait(5);
        var mesh = Last.GetComponent<MeshFilter>().mesh;
        var still = mesh.vertices;
        Do("walk 3 0");
        Assert.True(Moved(mesh.vertices, still) > 0.01f);

        var fish = World.Spawn("Singing_Fish", 80);
        Host.Wait(5);
        Transform P(string n) => fish.transform.Find("Part_" + n);
        (Vector3, Quaternion, Quaternion, Quaternion) Pose() =>
            (P("Bobber").localPosition, P("Reel").localRotation, P("Fin").localRotation, P("Tail").localRotation);
        // On the floor, over 0.3 s the bobber moves and the fin turns while the reel and tail stay
        // almost still.
        var (bob, reel, fin, tail) = Pose();
        Host.Wait(0.3f);
        var (bob2, reel2, fin2, tail2) = Pose();
        Assert.True(Vector3.Distance(bob, bob2) > 0.002f);
        Assert.True(Quaternion.Angle(fin, fin2) > 1f);
        Assert.True(Quaternion.Angle(reel, reel2) < 0.01f && Quaternion.Angle(tail, tail2) < 0.5f);

        // Once held, the reel turns more than 20° in 0.3 s, and the tail stays still until the
        // player walks.
        Do("grab 1", "wait 5");
        (_, reel, _, tail) = Pose();
        Host.Wait(0.3f);
        Assert.True(Quaternion.Angle(reel, P("Reel").localRotation) > 20f);
        Assert.True(Quaternion.Angle(tail, P("Tail").localRotation) < 0.5f);
        Do("walk 3 0");
        Assert.True(Quaternion.Angle(tail, P("Tail").localRotation) > 3f);
    }

    [Fact]
    public void ShipItemsKeepTheirFacingAcrossSaveAndLoad()
    {
        World.Spawn("Frying_Pan", 40, hold: true);
        // Turning before the drop leaves a yaw more than 45° away from 90°, so a kept facing can
        // be told apart. After the round trip it must match to one decimal place.
        Do("look 200 0", "drop", "wait 1");
        float yaw = Yaw(Last);
        Assert.True(GameWorld.InShip(Last.transform.position) && Math.Abs(yaw - 90f) > 45f);
        Do("save", "load", "wait 1");
        Assert.Equal(yaw, Yaw(Last), 1);
    }

    [Fact]
    public void FacingIsMatchedByPositionAndAMovedItemGetsNone()
    {
        World.Spawn("Energy_Drink");
        Do("spawn Fizzy_Soda 30", "spawn Health_Tonic 30", "wait 1");
        // Three items are placed at known spots with known yaws before saving.
        var spots = new[] { new Vector3(-2f, 0.065f, 1f), new Vector3(2f, 0.065f, 1f), new Vector3(0f, 0.1f, -2f) };
        var yaws = new[] { 30f, 200f, 100f };
        for (int i = 0; i < 3; i++) Host.Items()[i].transform.SetPositionAndRotation(spots[i], Quaternion.Euler(0f, yaws[i], 0f));
        Do("save");
        var file = GameNetworkManager.Instance.currentSaveFileName;
        var pos = ES3.Load<Vector3[]>("shipGrabbableItemPos", file);
        // The third item's saved position is found by distance rather than by index, then shifted
        // 0.5 m in the save file.
        int moved = Array.FindIndex(pos, p => Vector3.Distance(p, spots[2]) < 0.01f);
        pos[moved] += new Vector3(0.5f, 0f, 0f);
        ES3.Save("shipGrabbableItemPos", pos, file);
        Do("load", "wait 1");
        float YawAt(Vector3 p) => Yaw(Host.Items().Single(g => Vector3.Distance(g.transform.position, p) < 0.01f));
        Assert.Equal(30f, YawAt(spots[0]), 1);
        Assert.Equal(200f, YawAt(spots[1]), 1);
        // The two unmoved items keep their yaws, while the moved one loads with yaw 0.
        Assert.Equal(0f, YawAt(pos[moved]), 1);
    }

    [Fact]
    public void OnAClientABagHitGoesToTheServerAndIsAppliedWhenRelayed()
    {
        var bag = World.Spawn("Sandbag");
        var rest = bag.transform.rotation;
        AsClient(() =>
        {
            // Hit is called through the IHittable interface while acting as a client.
            Assert.True(((IHittable)bag.GetComponent<WobbleBag>()).Hit(1, Vector3.forward, World.Me));
            Host.Wait(0.3f);
        });
        // applied once as the server, once as this client when the server relays it (one process plays both)
        Assert.Equal(2, Count(bag.name + ": PlushieSqueeze"));
        Assert.True(Quaternion.Angle(rest, bag.transform.rotation) > 1f);
    }

    [Fact]
    public void OnAClientARelayForAnItemNoLongerSpawnedIsDropped()
    {
        var gone = World.Spawn("Sandbag");
        Do("spawn Sandbag 30", "wait 1");
        var bag = Last;
        ulong goneId = gone.NetworkObjectId;
        Object.Destroy(gone.gameObject);
        // One frame passes so that the destroyed object is actually gone before the relay arrives.
        Host.Wait(0.02f);
        Engine.Printed.Clear();
        AsClient(() =>
        {
            // A relay naming the destroyed object prints nothing, and the live bag's relay gives
            // exactly one squeak.
            Deliver(WobbleBag.Msg, 1, goneId, Vector3.forward);
            Assert.Empty(Engine.Printed);
            Deliver(WobbleBag.Msg, 1, bag.NetworkObjectId, Vector3.forward);
        });
        Assert.Equal(1, Count(": PlushieSqueeze"));
    }

    [Fact]
    public void DrinkCodesApplyTheirEffectWithinHealthLimits()
    {
        var jug = LootItems.Entries.Single(e => e.m.id == "Moonshine_Jug").m;
        // (item, code override, health, critical, sprint) -> (health, critical, sprint, peak drunk inertia);
        // the 12 s crit spells come last, as a spell outlives its case
        var cases = new (string id, string code, int hp, bool crit, float sprint, int hpAfter, bool critAfter, float sprintAfter, float drunk)[]
        {
            ("Energy_Drink", null, 100, false, 0.2f, 100, false, 1f, 0.1f),
            ("Fizzy_Soda", null, 100, false, 0.2f, 100, false, 0.7f, 0.1f),
            ("Fizzy_Soda", null, 100, false, 0.8f, 100, false, 1f, 0.1f),
            ("Health_Tonic", null, 90, false, 1f, 100, false, 1f, 0.1f),
            ("Health_Tonic", null, 5, true, 1f, 25, false, 1f, 0.1f),
            ("Expired_Milk", null, 50, false, 1f, 35, false, 1f, 3f),
            ("Expired_Milk", null, 10, false, 1f, 1, true, 1f, 3f),
            ("Expired_Milk", null, 1, true, 1f, 1, true, 1f, 3f),
            ("Moonshine_Jug", null, 100, false, 1f, 100, false, 1f, 0.1f + 3f / 1.75f),
            ("Moonshine_Jug", "drunk:x", 100, false, 1f, 100, false, 1f, 0.1f + 5f / 1.75f),
            ("Mystery_Potion", null, 50, false, 1f, 8, true, 1f, 3f),
            ("Mystery_Potion", null, 5, false, 1f, 5, true, 1f, 3f),
        };
        // The jug's own drink code is kept so the override cases can swap it and finally restore
        // it.
        var code = jug.drink;
        try
        {
            foreach (var c in cases)
            {
                // A null code in a case keeps the jug's own code.
                jug.drink = c.code ?? code;
                World.Spawn(c.id, 50, hold: true);
                var me = World.Me;
                (me.health, me.criticallyInjured, me.sprintMeter, me.drunknessInertia) = (c.hp, c.crit, c.sprint, 0.1f);
                Do("use");
                float peak = 0;
                // 400 steps of 0.02 s watch 8 s of the effect, keeping the highest inertia
                // reached.
                for (int i = 0; i < 400; i++) { Host.Wait(0.02f); peak = Math.Max(peak, me.drunknessInertia); }
                var what = $"{c.id} {jug.drink} at {c.hp}";
                // For example, Health_Tonic lifts 90 to a capped 100, or 5 while critical to 25
                // and no longer critical; Expired_Milk takes 10 down to 1, leaves the player
                // critical, and goes no lower.
                Assert.True((c.hpAfter, c.critAfter) == (me.health, me.criticallyInjured), what);
                Assert.True(Math.Abs(c.sprintAfter - me.sprintMeter) < 1e-4f, what);
                Assert.True(Math.Abs(c.drunk - peak) < 0.03f, $"{what}: peak {peak}");
            }
        }
        finally { jug.drink = code; Host.Wait(12f); } // lets the last spell end before other tests
    }

    /// <summary>
    /// Save data counts hundredths of a second: 750 keeps 7.5 s, -300 becomes 0, and 5000 is cut to
    /// 2000 (20 s).
    /// </summary>
    [Theory]
    [InlineData(750, 750)]
    [InlineData(-300, 0)]
    [InlineData(5000, 2000)]
    public void TheTankLoadsInHundredthsOfASecondClampedToTwentySeconds(int saved, int kept)
    {
        var can = World.Spawn("Fire_Extinguisher", 60, hold: true);
        can.LoadItemSaveData(saved);
        Do("use", "wait 1", "release");
        // One second of spraying uses about 100 hundredths, with 4 to spare for timing. Math.Max
        // keeps the bound at 0 for an empty tank, which must play the empty sound instead.
        Assert.InRange(can.GetItemDataToSave(), Math.Max(0, kept - 104), Math.Max(0, kept - 100));
        Assert.Equal(kept == 0, World.Said("WeedKillerEmpty"));
    }
}
