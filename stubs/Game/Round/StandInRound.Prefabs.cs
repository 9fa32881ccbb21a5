// Stand-in-only (no game counterpart): the stand-in game's set-up of a round, what the game's scene and
// prefabs would provide: here the assets. The enemy types (EnemyType assets, found with
// Resources.FindObjectsOfTypeAll<EnemyType>) and their prefabs (asset GameObjects: a NetworkObject, a
// NavMeshAgent, the enemy's script with the parts the plug-in reaches, a trigger collider on the
// Enemies layer), the spider's web trap and hanging rope, the player body (DeadBodyInfo with eleven
// rigidbody parts) and its grabbable item, the scrap and weapon items, the footstep surfaces, and the
// named clips and materials the plug-in looks up among the game's loaded assets.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.StandIn;

public partial class StandInRound
{
    // The assets are made by the first round and kept, as the game keeps its loaded assets from
    // round to round (the plug-in may hold on to them).
    public static EnemyType SpiderType;
    public static EnemyType BrackenType;
    public static EnemyType LootBugType;
    public static EnemyType MaskedType;
    public static EnemyType ManticoilType;
    public static EnemyType TulipSnakeType;
    public static EnemyType CentipedeType;
    public static EnemyType CrawlerType;

    public static GameObject BodyPrefab;
    public static GameObject RagdollItemPrefab;
    public static GameObject WebTrapPrefab;
    public static GameObject HangRopePrefab;

    public static Item ScrapItem;
    public static Item ValuableScrapItem;
    public static Item ShovelItem;
    public static Item KitchenKnifeItem;

    public static FootstepSurface[] FootstepSurfaces;

    private static Material DirtMaterial;
    private static Material FloorMaterial;
    private static Material WallMaterial;
    private static Material BarkMaterial;
    private static Material WebMaterial;
    private static Material LeafMaterial;
    private static Mesh BushMesh;

    private static void MakeAssets()
    {
        Shader lit = Shader.Find("HDRP/Lit");
        DirtMaterial = NamedMaterial("DirtGround", lit);
        FloorMaterial = NamedMaterial("ConcreteFloor", lit);
        WallMaterial = NamedMaterial("ConcreteWall", lit);
        BarkMaterial = NamedMaterial("TreeBark", lit);
        WebMaterial = NamedMaterial("SpiderWeb", lit);
        LeafMaterial = NamedMaterial("BushLeaves", lit);
        BushMesh = LatticeMesh("BushLeaves", new Vector3(0f, 0.6f, 0f), new Vector3(2f, 1.2f, 2f), 5);

        // The status-effect sounds the game has loaded.
        Clip("Heartbeat", 0.8f);
        Clip("Heartbeat2", 0.6f);

        FootstepSurfaces = new FootstepSurface[4];
        string[] tags = { "Concrete", "Dirt", "Grass", "Gravel" };
        for (int i = 0; i < tags.Length; i++)
        {
            FootstepSurfaces[i] = new FootstepSurface
            {
                surfaceTag = tags[i],
                clips = new[] { Clip("Step" + tags[i], 0.3f) },
                hitSurfaceSFX = Clip("Hit" + tags[i], 0.4f),
                jumpLandSFX = new[] { Clip("JumpLand" + tags[i], 0.5f) }
            };
        }

        BodyPrefab = MakeBodyPrefab();
        RagdollItemPrefab = MakeItemPrefab<RagdollGrabbableObject>(MakeItem("Body", 0, 0, false));
        ScrapItem = MakeItem("Tin Kettle", 24, 60, false);
        ScrapItem.spawnPrefab = MakeItemPrefab<GrabbableObject>(ScrapItem);
        ValuableScrapItem = MakeItem("Brass Lamp", 80, 140, false);
        ValuableScrapItem.spawnPrefab = MakeItemPrefab<GrabbableObject>(ValuableScrapItem);
        ShovelItem = MakeItem("Shovel", 0, 0, true);
        ShovelItem.spawnPrefab = MakeItemPrefab<Shovel>(ShovelItem);
        KitchenKnifeItem = MakeItem("Kitchen knife", 0, 0, true);
        KitchenKnifeItem.spawnPrefab = MakeItemPrefab<KnifeItem>(KitchenKnifeItem);

        WebTrapPrefab = MakeWebTrapPrefab();
        HangRopePrefab = MakeRopePrefab();

        SpiderType = MakeSpider();
        BrackenType = MakeBracken();
        LootBugType = MakeLootBug();
        MaskedType = EnemyKind<MaskedPlayerEnemy>("Masked", "MaskedPlayerEnemy", 3.5f, false).enemyType;
        ManticoilType = MakeManticoil();
        TulipSnakeType = EnemyKind<FlowerSnakeEnemy>("Tulip Snake", "FlowerSnakeEnemy", 4f, false).enemyType;
        CentipedeType = EnemyKind<CentipedeAI>("Centipede", "Centipede", 3f, true).enemyType;
        CrawlerType = EnemyKind<CrawlerAI>("Crawler", "Crawler", 6f, false).enemyType;
        MakeBarber();

        MakeLevelAsset();
    }

    // ---- enemies ----------------------------------------------------------------------------------

    // An enemy prefab: the script, a NetworkObject and a NavMeshAgent on the root, an Animator on a
    // model child, a trigger collider on the Enemies layer; and its EnemyType asset.
    private static T EnemyKind<T>(string enemyName, string prefabName, float speed, bool destroyOnDeath) where T : EnemyAI
    {
        GameObject go = new GameObject(prefabName);
        Engine.MarkAsset(go);
        go.layer = EnemiesLayer;
        GameObject model = Child("AnimContainer", go.transform, Vector3.zero, EnemiesLayer);
        GameObject hit = Child("Collision", go.transform, Vector3.zero, EnemiesLayer);
        BoxCollider box = hit.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = new Vector3(0f, 0.75f, 0f);
        box.size = new Vector3(1.2f, 1.5f, 1.2f);

        go.AddComponent<NetworkObject>();
        NavMeshAgent agent = go.AddComponent<NavMeshAgent>();
        agent.speed = speed;
        agent.stoppingDistance = 0.2f;
        T ai = go.AddComponent<T>();
        ai.agent = agent;
        ai.creatureAnimator = model.AddComponent<Animator>();

        EnemyType type = new EnemyType();
        type.name = enemyName;
        type.enemyName = enemyName;
        type.enemyPrefab = go;
        type.canDie = true;
        type.destroyOnDeath = destroyOnDeath;
        ai.enemyType = type;
        return ai;
    }

    private static EnemyType MakeSpider()
    {
        SandSpiderAI s = EnemyKind<SandSpiderAI>("Bunker Spider", "SandSpider", 4.25f, false);
        Transform root = s.transform;
        Transform anim = root.Find("AnimContainer");

        // The body follows meshContainer; the animated model (AnimContainer) sits in it.
        GameObject mesh = Child("MeshContainer", root, Vector3.zero, EnemiesLayer);
        anim.SetParent(mesh.transform, false);
        s.meshContainer = mesh.transform;

        GameObject armature = Child("Armature", anim, Vector3.zero, EnemiesLayer);
        GameObject body = Child("Body", armature.transform, new Vector3(0f, 0.8f, 0f), EnemiesLayer);
        GameObject abdomen = Child("Abdomen", body.transform, new Vector3(0f, 0.1f, -0.7f), EnemiesLayer);
        GameObject head = Child("Head", body.transform, new Vector3(0f, 0f, 0.6f), EnemiesLayer);
        GameObject mouth = Child("MouthTarget", head.transform, new Vector3(0f, -0.2f, 0.35f), EnemiesLayer);
        s.abdomen = abdomen.transform;
        s.mouthTarget = mouth.transform;

        // Eight legs: a default spot on the body for each foot (moves with the body) and the IK
        // target the foot is drawn at, named by its pair and side as the plug-in's leg poses read
        // them (clockwise from the front right, +x being the spider's right).
        string[] legNames = { "FrontRight", "TallRight", "SecondRight", "BackRight", "BackLeft", "SecondLeft", "TallLeft", "FrontLeft" };
        GameObject defaults = Child("LegDefaultPositions", mesh.transform, Vector3.zero, EnemiesLayer);
        GameObject targets = Child("LegTargets", root, Vector3.zero, EnemiesLayer);
        s.legDefaultPositions = new Transform[8];
        s.legTargets = new Transform[8];
        s.legPositions = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            float a = (i * 45f + 22.5f) * Mathf.Deg2Rad;
            Vector3 foot = new Vector3(Mathf.Sin(a) * 1.3f, 0f, Mathf.Cos(a) * 1.3f);
            s.legDefaultPositions[i] = Child("LegDefault" + i, defaults.transform, foot, EnemiesLayer).transform;
            s.legTargets[i] = Child(legNames[i], targets.transform, foot, EnemiesLayer).transform;
            s.legPositions[i] = foot;
        }

        GameObject skin = Child("SpiderMesh", anim, Vector3.zero, EnemiesLayer);
        SkinnedMeshRenderer normal = skin.AddComponent<SkinnedMeshRenderer>();
        normal.bones = new[] { body.transform, abdomen.transform, head.transform };
        normal.rootBone = body.transform;
        normal.sharedMesh = BoxMesh("SpiderBodyMesh", new Vector3(0f, 0.8f, 0f), new Vector3(1.4f, 0.9f, 2f));
        normal.sharedMaterial = NamedMaterial("SpiderBody", Shader.Find("HDRP/Lit"));
        normal.sharedMaterial.SetColor("_BaseColor", Color.white);
        s.spiderNormalMesh = normal;
        GameObject safe = Child("SpiderSafeModeMesh", anim, Vector3.zero, EnemiesLayer);
        SkinnedMeshRenderer safeMesh = safe.AddComponent<SkinnedMeshRenderer>();
        safeMesh.bones = normal.bones;
        safeMesh.rootBone = body.transform;
        safeMesh.sharedMesh = normal.sharedMesh;
        safeMesh.enabled = false;
        s.spiderSafeModeMesh = safeMesh;

        s.footstepAudio = Child("FootstepAudio", root, Vector3.zero, EnemiesLayer).AddComponent<AudioSource>();
        s.webTrapPrefab = WebTrapPrefab;
        s.hangBodyPhysicsPrefab = HangRopePrefab;
        s.playerBodyWebMesh = BoxMesh("PlayerBodyWeb", new Vector3(0f, 0f, 0f), new Vector3(0.7f, 1.9f, 0.6f));
        s.playerBodyWebMat = WebMaterial;
        s.hangPlayerSFX = Clip("SpiderHangPlayer", 1.2f);
        s.breakWebSFX = Clip("SpiderBreakWeb", 0.7f);
        s.hitWebSFX = Clip("SpiderHitWeb", 0.5f);
        s.maxWebTrapsToPlace = 4;
        s.spiderSpeed = 0f;
        return s.enemyType;
    }

    private static EnemyType MakeBracken()
    {
        FlowermanAI b = EnemyKind<FlowermanAI>("Flowerman", "Flowerman", 6f, false);
        Transform anim = b.transform.Find("AnimContainer");
        b.animationContainer = anim;
        // The arms as the plug-in's carry pose looks them up by name.
        GameObject armature = Child("Armature", anim, Vector3.zero, EnemiesLayer);
        GameObject spine = Child("Spine", armature.transform, new Vector3(0f, 1.4f, 0f), EnemiesLayer);
        foreach (string side in new[] { ".R", ".L" })
        {
            float x = side == ".R" ? 0.35f : -0.35f;
            GameObject arm1 = Child("Arm1" + side, spine.transform, new Vector3(x, 0.5f, 0f), EnemiesLayer);
            GameObject arm2 = Child("Arm2" + side, arm1.transform, new Vector3(0f, -0.45f, 0f), EnemiesLayer);
            GameObject hand = Child("Hand1" + side, arm2.transform, new Vector3(0f, -0.45f, 0.05f), EnemiesLayer);
            if (side == ".R")
            {
                b.rightHandGrip = Child("RightHandGrip", hand.transform, new Vector3(0f, -0.1f, 0.05f), EnemiesLayer).transform;
            }
        }
        return b.enemyType;
    }

    private static EnemyType MakeLootBug()
    {
        HoarderBugAI h = EnemyKind<HoarderBugAI>("Hoarding bug", "HoarderBug", 4.5f, false);
        h.animationContainer = h.transform.Find("AnimContainer");
        // The point on the model where the bug holds what it grabs.
        h.grabTarget = Child("GrabTarget", h.animationContainer, new Vector3(0f, 0.5f, 0.4f), EnemiesLayer);
        return h.enemyType;
    }

    private static EnemyType MakeManticoil()
    {
        DoublewingAI d = EnemyKind<DoublewingAI>("Manticoil", "Doublewing", 5f, false);
        Transform anim = d.transform.Find("AnimContainer");
        GameObject bird = Child("BirdBody", anim, new Vector3(0f, 0.5f, 0f), EnemiesLayer);
        d.birdRigidbody = bird.AddComponent<Rigidbody>();
        d.birdRigidbody.isKinematic = true;
        d.bodyAnimator = d.creatureAnimator;
        d.flappingAudio = Child("FlappingAudio", d.transform, Vector3.zero, EnemiesLayer).AddComponent<AudioSource>();
        return d.enemyType;
    }

    // The Barber: loaded though it never spawns here; its model's material has the dissolve shader
    // that the spider's waiting fade borrows.
    private static void MakeBarber()
    {
        EnemyAI b = EnemyKind<EnemyAI>("Barber", "Barber", 3f, false);
        GameObject model = Child("BarberMesh", b.transform.Find("AnimContainer"), Vector3.zero, EnemiesLayer);
        model.AddComponent<SkinnedMeshRenderer>().sharedMaterial = NamedMaterial("BarberBody", Shader.Find("Shader Graphs/BarberDissolve"));
    }

    // ---- the spider's web and rope ----------------------------------------------------------------

    private static GameObject MakeWebTrapPrefab()
    {
        GameObject go = new GameObject("SpiderWebTrap");
        Engine.MarkAsset(go);
        go.layer = TriggersLayer;
        GameObject center = Child("CenterOfWeb", go.transform, new Vector3(0f, 0f, 2f), TriggersLayer);
        GameObject draw = Child("WebMesh", go.transform, new Vector3(0f, 0f, 2f), TriggersLayer);
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = new Vector3(0f, 0f, 2f);
        box.size = new Vector3(1f, 1f, 4f);
        AudioSource audio = go.AddComponent<AudioSource>();
        audio.clip = Clip("SpiderWebStuck", 1.5f);
        draw.AddComponent<MeshFilter>().sharedMesh = BoxMesh("WebQuad", Vector3.zero, new Vector3(1f, 1f, 4f));
        draw.AddComponent<MeshRenderer>().sharedMaterial = WebMaterial;
        SandSpiderWebTrap trap = go.AddComponent<SandSpiderWebTrap>();
        trap.centerOfWeb = center.transform;
        trap.webAudio = audio;
        return go;
    }

    private static GameObject MakeRopePrefab()
    {
        GameObject go = new GameObject("HangBodyPhysics");
        Engine.MarkAsset(go);
        GameObject anchor = Child("Anchor", go.transform, Vector3.zero);
        GameObject target = Child("Target", go.transform, new Vector3(0f, -3.5f, 0f));
        LineRenderer line = go.AddComponent<LineRenderer>();
        line.positionCount = 2;
        line.startWidth = 0.08f;
        line.endWidth = 0.08f;
        line.sharedMaterial = WebMaterial;
        SetLineRendererPoints points = go.AddComponent<SetLineRendererPoints>();
        points.anchor = anchor.transform;
        points.target = target.transform;
        points.line = line;
        return go;
    }

    // ---- bodies and items -------------------------------------------------------------------------

    // The player's ragdoll: eleven rigidbody parts of a standing body (index 5 the hips, 6 the head).
    private static GameObject MakeBodyPrefab()
    {
        GameObject go = new GameObject("PlayerRagdoll");
        Engine.MarkAsset(go);
        go.tag = "PlayerRagdoll";
        go.layer = RagdollLayer;
        string[] names = { "Chest", "ArmUpper.L", "ArmUpper.R", "LegUpper.L", "LegUpper.R", "Hips", "Head",
            "ArmLower.L", "ArmLower.R", "LegLower.L", "LegLower.R" };
        Vector3[] spots =
        {
            new Vector3(0f, 1.35f, 0f), new Vector3(-0.3f, 1.35f, 0f), new Vector3(0.3f, 1.35f, 0f),
            new Vector3(-0.12f, 0.7f, 0f), new Vector3(0.12f, 0.7f, 0f), new Vector3(0f, 0.95f, 0f),
            new Vector3(0f, 1.7f, 0f), new Vector3(-0.35f, 1.05f, 0f), new Vector3(0.35f, 1.05f, 0f),
            new Vector3(-0.12f, 0.3f, 0f), new Vector3(0.12f, 0.3f, 0f)
        };
        GameObject[] parts = new GameObject[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            parts[i] = Child(names[i], go.transform, spots[i], RagdollLayer);
        }
        DeadBodyInfo body = go.AddComponent<DeadBodyInfo>();
        body.bodyParts = new Rigidbody[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            body.bodyParts[i] = parts[i].AddComponent<Rigidbody>();
        }
        body.bodyAudio = go.AddComponent<AudioSource>();
        // The body's drawn model (the spider's wrap swaps its mesh for the web mesh).
        SkinnedMeshRenderer skin = Child("ScavengerModel", go.transform, Vector3.zero, RagdollLayer).AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = BoxMesh("PlayerBodyMesh", new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.8f, 0.4f));
        return go;
    }

    private static Item MakeItem(string itemName, int minValue, int maxValue, bool weapon)
    {
        Item item = new Item();
        item.name = itemName;
        item.itemName = itemName;
        item.minValue = minValue;
        item.maxValue = maxValue;
        item.isDefensiveWeapon = weapon;
        item.restingRotation = new Vector3(0f, 0f, 90f);
        return item;
    }

    // An item's prefab: the GrabbableObject kind and a NetworkObject on the root, a scan node child.
    private static GameObject MakeItemPrefab<T>(Item item) where T : GrabbableObject
    {
        GameObject go = new GameObject(item.itemName);
        Engine.MarkAsset(go);
        go.layer = PropsLayer;
        GameObject scan = Child("ScanNode", go.transform, Vector3.zero, ScanNodeLayer);
        ScanNodeProperties node = scan.AddComponent<ScanNodeProperties>();
        node.headerText = item.itemName;
        node.maxRange = 13;
        node.minRange = 1;
        node.nodeType = 2;
        go.AddComponent<NetworkObject>();
        T grab = go.AddComponent<T>();
        grab.itemProperties = item;
        return go;
    }

    // ---- plain assets -----------------------------------------------------------------------------

    private static AudioClip Clip(string name, float length)
    {
        AudioClip clip = new AudioClip();
        clip.name = name;
        clip.length = length;
        return clip;
    }

    private static Material NamedMaterial(string name, Shader shader)
    {
        Material m = new Material(shader);
        m.name = name;
        return m;
    }

    // A cloud of n x n x n points filling a box (a bush's leaves), with no triangles.
    private static Mesh LatticeMesh(string name, Vector3 center, Vector3 size, int n)
    {
        var verts = new List<Vector3>();
        for (int x = 0; x < n; x++)
        {
            for (int y = 0; y < n; y++)
            {
                for (int z = 0; z < n; z++)
                {
                    verts.Add(center + Vector3.Scale(size, new Vector3(x / (n - 1f) - 0.5f, y / (n - 1f) - 0.5f, z / (n - 1f) - 0.5f)));
                }
            }
        }
        Mesh mesh = new Mesh();
        mesh.name = name;
        mesh.SetVertices(verts);
        mesh.RecalculateBounds();
        return mesh;
    }

    // A box mesh of the given size around the centre (8 corners, 12 triangles).
    private static Mesh BoxMesh(string name, Vector3 center, Vector3 size)
    {
        Vector3 h = size / 2f;
        var verts = new List<Vector3>();
        for (int i = 0; i < 8; i++)
        {
            verts.Add(center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
        }
        var tris = new List<int>
        {
            0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
            2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5
        };
        Mesh mesh = new Mesh();
        mesh.name = name;
        mesh.SetVertices(verts);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        return mesh;
    }
}
