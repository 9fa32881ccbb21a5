// Stand-in-only (no game counterpart): the stand-in game's set-up of a round, what the game's scene and
// prefabs would provide: here the moon's level. One flat ground (a box on the Room layer, top at y = 0,
// x -80..160, z -60..60) holds both parts. Indoors: a building at x -60..-20, z -12..12, walls 5 m
// high and a ceiling whose underside is 5 m up; from its door in the east wall a 3 m wide corridor
// (z -1.5..1.5) runs in to x = -32, so a spider there has a wall on each side for its webs; AI nodes
// (tag "AINode") on a grid inside. Outdoors: open sky east of the building, nodes (tag
// "OutsideAINode") on a grid at x 0..80, z -40..40, five trees (tag "Tree": a trunk collider on the
// Walls layer 25 and a trunk mesh named "TreeCombined" whose vertices are in world space, as a
// combined static mesh's are), four bushes on the Foliage layer, and the ship at x = 140, beyond
// every node's 45 m. PlaceHazard adds a mine, turret or other trap of the game where a test wants it.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public partial class StandInRound
{
    /// <summary>The middle of the building's main room, on the floor.</summary>
    public Vector3 Indoors
    {
        get { return new Vector3(-46f, 0f, 0f); }
    }

    /// <summary>Inside the 3 m corridor, 6 m in from the door, on the floor.</summary>
    public Vector3 Corridor
    {
        get { return new Vector3(-26f, 0f, 0f); }
    }

    /// <summary>Open ground among the outside nodes and trees.</summary>
    public Vector3 Outdoors
    {
        get { return new Vector3(40f, 0f, 0f); }
    }

    /// <summary>Where the ship stands (StartOfRound.elevatorTransform).</summary>
    public Vector3 ShipPoint
    {
        get { return new Vector3(140f, 0f, 0f); }
    }

    /// <summary>The tree positions (trunk foot).</summary>
    public static readonly Vector3[] TreeSpots =
    {
        new Vector3(30f, 0f, 12f), new Vector3(50f, 0f, -15f), new Vector3(70f, 0f, 25f),
        new Vector3(20f, 0f, -35f), new Vector3(85f, 0f, 0f)
    };

    public const float CeilingHeight = 5f;
    // The trunks rise above a tree spider's default climb (the plug-in's TreeHeight, 16 m).
    public const float TreeHeight = 20f;

    public static SelectableLevel Level;
    public List<GameObject> InsideNodes = new List<GameObject>();
    public List<GameObject> OutsideNodes = new List<GameObject>();
    public List<GameObject> Trees = new List<GameObject>();

    /// <summary>Whether a point is inside the building (its walls included).</summary>
    public bool IsIndoors(Vector3 p)
    {
        return p.x > -60.5f && p.x < -19.5f && p.z > -12.5f && p.z < 12.5f && p.y < CeilingHeight;
    }

    private void MakeLevel()
    {
        GameObject level = Root("Level", Vector3.zero);

        Solid("Ground", level.transform, new Vector3(40f, -0.5f, 0f), new Vector3(240f, 1f, 120f), DirtMaterial);

        GameObject building = Child("Building", level.transform, Vector3.zero);
        Solid("Floor", building.transform, new Vector3(-40f, -0.05f, 0f), new Vector3(40f, 0.1f, 24f), FloorMaterial);
        Solid("Ceiling", building.transform, new Vector3(-40f, CeilingHeight + 0.25f, 0f), new Vector3(41f, 0.5f, 25f), WallMaterial);
        Solid("WallNorth", building.transform, new Vector3(-40f, 2.5f, 12.25f), new Vector3(41f, 5f, 0.5f), WallMaterial);
        Solid("WallSouth", building.transform, new Vector3(-40f, 2.5f, -12.25f), new Vector3(41f, 5f, 0.5f), WallMaterial);
        Solid("WallWest", building.transform, new Vector3(-60.25f, 2.5f, 0f), new Vector3(0.5f, 5f, 24f), WallMaterial);
        // The east wall has a 3 m door at z -1.5..1.5, the corridor's mouth.
        Solid("WallEastNorth", building.transform, new Vector3(-19.75f, 2.5f, 6.75f), new Vector3(0.5f, 5f, 10.5f), WallMaterial);
        Solid("WallEastSouth", building.transform, new Vector3(-19.75f, 2.5f, -6.75f), new Vector3(0.5f, 5f, 10.5f), WallMaterial);
        Solid("CorridorNorth", building.transform, new Vector3(-26f, 2.5f, 1.75f), new Vector3(12f, 5f, 0.5f), WallMaterial);
        Solid("CorridorSouth", building.transform, new Vector3(-26f, 2.5f, -1.75f), new Vector3(12f, 5f, 0.5f), WallMaterial);

        GameObject inside = Child("InsideAINodes", level.transform, Vector3.zero);
        foreach (float x in new[] { -56f, -46f, -36f })
        {
            foreach (float z in new[] { -8f, 0f, 8f })
            {
                InsideNodes.Add(Node("AINode", inside.transform, new Vector3(x, 0f, z)));
            }
        }
        InsideNodes.Add(Node("AINode", inside.transform, new Vector3(-26f, 0f, 0f)));
        // The side rooms beside the corridor.
        InsideNodes.Add(Node("AINode", inside.transform, new Vector3(-26f, 0f, 7f)));
        InsideNodes.Add(Node("AINode", inside.transform, new Vector3(-26f, 0f, -7f)));

        GameObject outside = Child("OutsideAINodes", level.transform, Vector3.zero);
        for (int x = 0; x <= 80; x += 20)
        {
            for (int z = -40; z <= 40; z += 20)
            {
                OutsideNodes.Add(Node("OutsideAINode", outside.transform, new Vector3(x, 0f, z)));
            }
        }

        GameObject trees = Child("Trees", level.transform, Vector3.zero);
        for (int i = 0; i < TreeSpots.Length; i++)
        {
            Trees.Add(Tree("Tree" + i, trees.transform, TreeSpots[i]));
        }

        GameObject bushes = Child("Bushes", level.transform, Vector3.zero);
        for (int i = 0; i < BushSpots.Length; i++)
        {
            GameObject bush = Child("Bush" + i, bushes.transform, BushSpots[i], FoliageLayer);
            bush.AddComponent<MeshFilter>().sharedMesh = BushMesh;
            bush.AddComponent<MeshRenderer>().sharedMaterial = LeafMaterial;
        }
    }

    /// <summary>The bushes (Foliage layer, drawn only: no collider), each about 2 m across.</summary>
    public static readonly Vector3[] BushSpots =
    {
        new Vector3(33f, 0f, 15f), new Vector3(47f, 0f, -12f), new Vector3(60f, 0f, -30f), new Vector3(10f, 0f, 22f)
    };

    // A solid box of the level on the Room layer, drawn with the material.
    private static GameObject Solid(string name, Transform parent, Vector3 center, Vector3 size, Material material)
    {
        GameObject go = Child(name, parent, center, RoomLayer);
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        return go;
    }

    /// <summary>
    /// Places a hazard of the game (Landmine, Turret, SpikeRoofTrap, QuicksandTrigger, ...) at a point:
    /// its script on an object with a 1 m trigger box on the Triggers layer (a turret's centerPoint
    /// and turretRod 1.2 m up), spawned when it is a network behaviour.
    /// </summary>
    public T PlaceHazard<T>(Vector3 at) where T : MonoBehaviour
    {
        GameObject go = Root(typeof(T).Name, at);
        go.layer = TriggersLayer;
        Transform center = Child("CenterPoint", go.transform, new Vector3(0f, 1.2f, 0f), TriggersLayer).transform;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = new Vector3(0f, 0.5f, 0f);
        NetworkObject no = typeof(NetworkBehaviour).IsAssignableFrom(typeof(T)) ? go.AddComponent<NetworkObject>() : null;
        T hazard = go.AddComponent<T>();
        Turret turret = hazard as Turret;
        if (turret != null)
        {
            turret.centerPoint = center;
            turret.turretRod = center;
        }
        if (no != null)
        {
            no.Spawn(true);
        }
        return hazard;
    }

    private static GameObject Node(string tag, Transform parent, Vector3 at)
    {
        GameObject go = Child(tag, parent, at);
        go.tag = tag;
        return go;
    }

    // A tree: the tagged object at the trunk's foot with a 0.8 m trunk collider on the Walls layer,
    // and a child drawing the trunk, an octagonal mesh 0.4 m round whose vertices are world points.
    private static GameObject Tree(string name, Transform parent, Vector3 at)
    {
        GameObject go = Child(name, parent, at, WallsLayer);
        go.tag = "Tree";
        BoxCollider trunk = go.AddComponent<BoxCollider>();
        trunk.center = new Vector3(0f, TreeHeight / 2f, 0f);
        trunk.size = new Vector3(0.8f, TreeHeight, 0.8f);

        var verts = new List<Vector3>();
        var tris = new List<int>();
        const int sides = 8;
        int rings = (int)TreeHeight + 1;
        for (int r = 0; r < rings; r++)
        {
            for (int s = 0; s < sides; s++)
            {
                float a = s * Mathf.PI * 2f / sides;
                verts.Add(at + new Vector3(Mathf.Cos(a) * 0.4f, r, Mathf.Sin(a) * 0.4f));
                if (r > 0)
                {
                    int a0 = (r - 1) * sides + s, a1 = (r - 1) * sides + (s + 1) % sides;
                    int b0 = r * sides + s, b1 = r * sides + (s + 1) % sides;
                    tris.AddRange(new[] { a0, b0, a1, a1, b0, b1 });
                }
            }
        }
        Mesh mesh = new Mesh();
        mesh.name = "TreeCombined_" + name;
        mesh.SetVertices(verts);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        GameObject draw = Child("TrunkMesh", go.transform, Vector3.zero, WallsLayer);
        draw.AddComponent<MeshFilter>().sharedMesh = mesh;
        draw.AddComponent<MeshRenderer>().sharedMaterial = BarkMaterial;
        return go;
    }

    private static void MakeLevelAsset()
    {
        Level = new SelectableLevel();
        Level.name = "ProvingGroundLevel";
        Level.PlanetName = "9 Proving Ground";
        Level.sceneName = "ProvingGround";
        Level.levelID = 9;
        Level.currentWeather = LevelWeatherType.None;
        Level.spawnEnemiesAndScrap = true;
        Level.Enemies.Add(new SpawnableEnemyWithRarity(SpiderType, 30));
        Level.Enemies.Add(new SpawnableEnemyWithRarity(BrackenType, 20));
        Level.Enemies.Add(new SpawnableEnemyWithRarity(LootBugType, 40));
        Level.Enemies.Add(new SpawnableEnemyWithRarity(MaskedType, 5));
        Level.Enemies.Add(new SpawnableEnemyWithRarity(CentipedeType, 25));
        Level.Enemies.Add(new SpawnableEnemyWithRarity(CrawlerType, 15));
        Level.OutsideEnemies.Add(new SpawnableEnemyWithRarity(ManticoilType, 30));
        Level.OutsideEnemies.Add(new SpawnableEnemyWithRarity(TulipSnakeType, 20));
        Level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = ScrapItem, rarity = 50 });
        Level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = ValuableScrapItem, rarity = 10 });
    }
}
