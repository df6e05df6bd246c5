// Stand-in for the host game's world (Assembly-CSharp): the level, the ship, the players, the vanilla items and
// sounds, the moons and enemies that the real game's scenes and assets would hold.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public static class GameWorld
{
    public static PlayerControllerB Local, Other;
    public static SelectableLevel[] Moons;
    public static readonly List<Item> VanillaItems = new();
    static readonly Dictionary<string, AudioClip> clips = new();
    static GameObject holder;
    static Sprite Icon;
    const int RoomMask = (1 << 8) | (1 << 0);

    // The ship area: x and z within 4 m of the origin.
    public static bool InShip(Vector3 p) => Mathf.Abs(p.x) <= 4f && Mathf.Abs(p.z) <= 4f && p.y > -1f && p.y < 5f;

    // The level's surface under p (the floor, the ledge, the wall's top), or p at floor height when there is none.
    public static Vector3 FloorBelow(Vector3 p) =>
        Physics.Raycast(p + Vector3.up * 0.3f, Vector3.down, out RaycastHit hit, 100f, RoomMask, QueryTriggerInteraction.Ignore)
            ? hit.point : new Vector3(p.x, 0f, p.z);

    public static void Create()
    {
        if (Local) return;
        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
        GameNetworkManager.Instance = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        RoundManager.Instance = new GameObject("RoundManager").AddComponent<RoundManager>();
        HUDManager.Instance = new GameObject("HUDManager").AddComponent<HUDManager>();

        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
        Box("Wall", new Vector3(0f, 3f, 12f), new Vector3(20f, 6f, 0.5f));
        Box("Ledge", new Vector3(-8f, 1.25f, 5f), new Vector3(4f, 2.5f, 4f));
        // a ramp up to the ledge: its top runs from (-1, 0) to (-6, 2.5) in x and y
        Box("Ramp", new Vector3(-3.545f, 1.161f, 5f), new Vector3(5.7f, 0.2f, 3f), Quaternion.Euler(0f, 0f, -26.57f));

        Local = Player(0, "Player 0", Vector3.zero);
        Other = Player(1, "Player 1", new Vector3(0f, 0f, 2.5f));
        GameNetworkManager.Instance.localPlayerController = Local;

        foreach (var n in new[] { "WeedKillerSpray", "WeedKillerEmpty", "SpraySpraycan", "SprayEmpty", "PlushieSqueeze", "RemoteClick",
                     "SmallClick", "JugSlosh1", "JugSlosh2", "JugSlosh3", "ShakeEmptyCan", "CanEmpty", "MetalPickup", "MetalDrop",
                     "HitMetal1", "HitMetal2", "AlarmBell" })
            Clip(n);
        MakeVanillaItems();

        Moons = new[]
        {
            Moon("ExperimentationLevel", "41 Experimentation", 8, 12,
                ("Toy cube", 60), ("Whoopie cushion", 50), ("Easter egg", 40), ("Fancy lamp", 15), ("Toy robot", 10)),
            Moon("Bramblewood", "Bramblewood", 10, 14,
                ("Fancy lamp", 50), ("Toy robot", 45), ("Soccer ball", 30), ("Toy cube", 20), ("Easter egg", 15), ("Shotgun", 5)),
        };
        RoundManager.Instance.currentLevel = Moons[0];
    }

    // The round scene starts: its StartOfRound wakes up (and the patches on its Awake run).
    public static StartOfRound StartRound() => new GameObject("StartOfRound").AddComponent<StartOfRound>();

    // An enemy of a kind ("plain", "centipede", "giant", "mech") standing at pos, with its hit box on the Enemies layer.
    public static EnemyAI SpawnEnemy(string kind, Vector3 pos)
    {
        var (type, name, hp, size) = kind switch
        {
            "plain" => (typeof(EnemyAI), "Hoarding bug", 3, new Vector3(0.7f, 1.3f, 0.7f)),
            "centipede" => (typeof(CentipedeAI), "Snare flea", 2, new Vector3(0.8f, 1f, 1.2f)),
            "giant" => (typeof(ForestGiantAI), "Forest Keeper", 38, new Vector3(1.5f, 6f, 1.5f)),
            "mech" => (typeof(RadMechAI), "Old Bird", 1, new Vector3(2f, 5f, 2f)),
            _ => default,
        };
        if (type == null) return null;
        var go = new GameObject(name);
        go.transform.position = pos;
        var no = go.AddComponent<NetworkObject>();
        var ai = (EnemyAI)go.AddComponent(type);
        ai.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        ai.enemyType.name = ai.enemyType.enemyName = name;
        ai.enemyType.canDie = kind != "mech";
        ai.enemyHP = hp;
        var hitBox = Child(go, "Collision", new Vector3(0f, size.y / 2, 0f));
        hitBox.layer = 19;
        hitBox.AddComponent<BoxCollider>().size = size;
        hitBox.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
        no.Spawn();
        return ai;
    }

    // An item spawned at pos with that value; it falls to the floor below.
    public static GrabbableObject SpawnItem(Item item, Vector3 pos, int value)
    {
        var g = Place(item, pos);
        g.SetScrapValue(value);
        g.targetFloorPosition = FloorBelow(pos) + Vector3.up * item.verticalOffset;
        g.fallTime = 0f;
        return g;
    }

    // A spawned copy of the item resting at pos (it lands there on its first frame).
    internal static GrabbableObject Place(Item item, Vector3 pos)
    {
        var go = Object.Instantiate(item.spawnPrefab, pos, Quaternion.Euler(item.restingRotation));
        var g = go.GetComponent<GrabbableObject>();
        g.startFallingPosition = g.targetFloorPosition = pos;
        g.fallTime = 1f;
        g.hasHitGround = g.reachedFloorTarget = false;
        g.isInShipRoom = g.isInElevator = InShip(pos);
        go.GetComponent<NetworkObject>().Spawn();
        return g;
    }

    static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    static void Box(string name, Vector3 centre, Vector3 size, Quaternion? rotation = null)
    {
        var go = new GameObject(name) { layer = 8 };
        go.transform.SetPositionAndRotation(centre, rotation ?? Quaternion.identity);
        go.AddComponent<BoxCollider>().size = size;
    }

    static PlayerControllerB Player(ulong id, string username, Vector3 pos)
    {
        var go = new GameObject(username) { layer = 3 };
        go.transform.position = pos;
        var box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.9f, 0f);
        box.size = new Vector3(0.6f, 1.8f, 0.6f);
        var p = go.AddComponent<PlayerControllerB>();
        p.playerClientId = id;
        p.playerUsername = username;
        p.thisController = go.AddComponent<CharacterController>();
        p.thisController.center = box.center;
        p.thisController.radius = 0.3f;
        p.thisController.height = 1.8f;
        p.playerBodyAnimator = go.AddComponent<Animator>();
        p.itemAudio = go.AddComponent<AudioSource>();
        var cam = Child(go, "Camera", new Vector3(0f, 1.6f, 0f));
        p.gameplayCamera = cam.AddComponent<Camera>();
        p.localItemHolder = Child(cam, "ItemHolder", new Vector3(0f, -0.3f, 0.5f)).transform;
        return p;
    }

    static SelectableLevel Moon(string name, string planet, int min, int max, params (string item, int rarity)[] scrap)
    {
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.name = name;
        level.PlanetName = planet;
        level.minScrap = min;
        level.maxScrap = max;
        foreach (var (item, rarity) in scrap)
            level.spawnableScrap.Add(new SpawnableItemWithRarity(VanillaItems.Find(i => i.itemName == item), rarity));
        return level;
    }

    // A short tone of its own pitch for each clip, so every sound is a distinct real clip.
    static AudioClip Clip(string name)
    {
        if (clips.TryGetValue(name, out var c)) return c;
        const int rate = 22050;
        float hz = 220f * Mathf.Pow(2f, clips.Count / 12f);
        var data = new float[rate / 4];
        for (int i = 0; i < data.Length; i++)
            data[i] = 0.3f * Mathf.Sin(2f * Mathf.PI * hz * i / rate) * Mathf.Min(1f, (data.Length - i) / 500f);
        c = AudioClip.Create(name, data.Length, 1, rate, false);
        c.SetData(data, 0);
        return clips[name] = c;
    }

    static Light Lamp(GameObject parent, string name, Color color, float intensity, float range)
    {
        var l = Child(parent, name, new Vector3(0f, 0.2f, 0.1f)).AddComponent<Light>();
        l.color = color;
        l.intensity = intensity;
        l.range = range;
        return l;
    }

    // The vanilla item templates, each under one inactive holder so they never run themselves.
    static T Vanilla<T>(string name, bool scrap, int min, int max, string sound) where T : GrabbableObject
    {
        var go = Child(holder, name, Vector3.zero);
        go.layer = 6;
        go.AddComponent<NetworkObject>();
        var g = go.AddComponent<T>();
        go.AddComponent<AudioSource>();
        go.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name;
        item.spawnPrefab = go;
        item.isScrap = scrap;
        item.minValue = min;
        item.maxValue = max;
        item.itemSpawnsOnGround = true;
        item.toolTips = new string[0];
        item.grabSFX = Clip(sound + "Pickup");
        item.dropSFX = Clip(sound + "Drop");
        item.itemIcon = Icon;
        g.itemProperties = item;
        VanillaItems.Add(item);
        return g;
    }

    static void MakeVanillaItems()
    {
        holder = new GameObject("Vanilla items");
        holder.SetActive(false);
        Icon = new Sprite { name = "ScrapItemIcon" };

        var cube = Vanilla<PhysicsProp>("Toy cube", true, 30, 80, "ToyCube");
        cube.itemProperties.pocketSFX = Clip("ToyCubePocket");
        cube.itemProperties.throwSFX = Clip("ToyCubeThrow");

        var egg = Vanilla<StunGrenadeItem>("Easter egg", true, 40, 90, "Egg");
        egg.itemProperties.throwSFX = Clip("EggThrow");
        egg.explodeSFX = Clip("EggExplode");
        egg.explodeOnCollision = egg.dontRequirePullingPin = true;
        egg.chanceToExplode = 15f;
        egg.itemAudio = egg.GetComponent<AudioSource>();

        Flashlight("Flashlight", new Color(1f, 0.95f, 0.85f), 140f, "Toggle light : [LMB]");
        Flashlight("Laser pointer", Color.red, 300f, "Toggle laser : [LMB]");

        foreach (var (name, spray, empty) in new[] { ("Weed killer", "WeedKillerSpray", "WeedKillerEmpty"), ("Spray paint", "SpraySpraycan", "SprayEmpty") })
        {
            var can = Vanilla<SprayPaintItem>(name, false, 0, 0, "Metal");
            can.itemProperties.holdButtonUse = true;
            can.itemProperties.toolTips = new[] { "Spray : [LMB]" };
            can.spraySFX = Clip(spray);
            can.sprayCanEmptySFX = Clip(empty);
            can.sprayParticle = Child(can.gameObject, "SprayParticle", new Vector3(0f, 0.1f, 0.2f)).AddComponent<ParticleSystem>();
            can.sprayParticle.gameObject.AddComponent<ParticleSystemRenderer>();
        }

        var cushion = Vanilla<WhoopieCushionItem>("Whoopie cushion", true, 20, 60, "Cushion");
        cushion.fartAudios = new[] { Clip("Fart1"), Clip("Fart2"), Clip("Fart3") };
        cushion.whoopieCushionAudio = cushion.GetComponent<AudioSource>();

        var ball = Vanilla<SoccerBallProp>("Soccer ball", true, 50, 110, "Ball");
        ball.soccerBallAudio = ball.GetComponent<AudioSource>();
        ball.hitBallSFX = new[] { Clip("BallKick1"), Clip("BallKick2") };

        var shovel = Vanilla<Shovel>("Shovel", false, 0, 0, "Metal");
        shovel.hitSFX = new[] { Clip("ShovelHit1"), Clip("ShovelHit2") };
        shovel.swingSFX = new[] { Clip("ShovelSwing") };
        shovel.reelUp = Clip("ShovelReelUp");
        shovel.shovelHitForce = 1;
        shovel.shovelAudio = shovel.GetComponent<AudioSource>();
        var si = shovel.itemProperties;
        si.grabAnim = "HoldShovel";
        si.useAnim = "ShovelSwing";
        si.pocketAnim = "PocketShovel";
        si.holdButtonUse = si.twoHandedAnimation = true;
        si.toolTips = new[] { "Swing : [LMB]" };

        var lamp = Vanilla<PhysicsProp>("Fancy lamp", true, 120, 240, "Lamp");
        Lamp(lamp.gameObject, "LampLight", new Color(1f, 0.8f, 0.55f), 40f, 8f);

        var box = Vanilla<BoomboxItem>("Boombox", false, 0, 0, "Metal");
        box.boomboxAudio = box.gameObject.AddComponent<AudioSource>();
        box.boomboxAudio.loop = true;
        box.boomboxAudio.volume = 0.8f;
        box.boomboxAudio.maxDistance = 30f;
        box.boomboxAudio.rolloffMode = AudioRolloffMode.Custom;
        box.boomboxAudio.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AnimationCurve.Linear(0f, 1f, 1f, 0f));
        box.musicAudios = new[] { Clip("BoomboxMusic1"), Clip("BoomboxMusic2") };
        box.itemProperties.requiresBattery = true;
        box.itemProperties.batteryUsage = 350f;
        box.itemProperties.toolTips = new[] { "Toggle music : [LMB]" };
        box.insertedBattery = new Battery(false, 1f);

        var gun = Vanilla<ShotgunItem>("Shotgun", true, 150, 250, "Metal");
        gun.noAmmoSFX = Clip("ShotgunNoAmmo");
        gun.gunShootSFX = Clip("ShotgunBlast");

        var robot = Vanilla<AnimatedItem>("Toy robot", true, 150, 280, "Robot");
        robot.grabAudio = Clip("ToyRobotLoop");
        robot.loopGrabAudio = true;
        robot.noiseRange = 20f;
        robot.noiseLoudness = 0.6f;
    }

    static void Flashlight(string name, Color color, float usage, string tip)
    {
        var f = Vanilla<FlashlightItem>(name, false, 0, 0, "Metal");
        f.flashlightBulb = Lamp(f.gameObject, "Bulb", color, 10f, 20f);
        f.flashlightBulbGlow = Lamp(f.gameObject, "Glow", color, 1f, 2f);
        f.flashlightBulb.enabled = f.flashlightBulbGlow.enabled = false;
        f.flashlightAudio = f.GetComponent<AudioSource>();
        f.flashlightClips = new[] { Clip(name.Replace(" ", "") + "Click") };
        var item = f.itemProperties;
        item.requiresBattery = item.automaticallySetUsingPower = true;
        item.batteryUsage = usage;
        item.toolTips = new[] { tip };
        f.insertedBattery = new Battery(false, 1f);
    }
}
