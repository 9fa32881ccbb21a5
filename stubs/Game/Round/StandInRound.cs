// Stand-in-only (no game counterpart): the stand-in game's set-up of a round, what the game's scene and
// prefabs would provide. StandInRound.Host() does what the game does when a host has landed on a moon:
// a NetworkManager started as host (local client 0), the singletons (StartOfRound, RoundManager,
// HUDManager, GameNetworkManager, TimeOfDay), four player objects (player 0 the local one, on the
// ground inside; the others waiting until AddPlayer connects them), the level (StandInRound.Level.cs)
// and the enemy types with their prefabs (StandInRound.Prefabs.cs). The other calls are what the game
// does later in a round: spawn an enemy through RoundManager.SpawnEnemyGameObject, land (LoadNewLevel
// and FinishGeneratingNewLevelClientRpc), end the round (ReviveDeadPlayers), reset the ship.
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;

public partial class StandInRound
{
    // The layers the round uses. The level (ground, walls, ceiling) is on Room, inside both sight
    // masks; tree trunks are on Walls (25), which the plug-in adds to the masks itself.
    public const int PlayersLayer = 3;
    public const int PropsLayer = 6;
    public const int RoomLayer = 8;
    public const int FoliageLayer = 10;
    public const int CollidersLayer = 11;
    public const int TriggersLayer = 13;
    public const int EnemiesLayer = 19;
    public const int RagdollLayer = 20;
    public const int ScanNodeLayer = 22;
    public const int WallsLayer = 25;

    /// <summary>The round Host() set up last (null before the first).</summary>
    public static StandInRound Current { get; private set; }

    public NetworkManager Net;
    public StartOfRound RoundStart;
    public RoundManager Manager;
    public HUDManager Hud;
    public GameNetworkManager Session;
    public TimeOfDay Clock;
    public QuickMenuManager QuickMenu;

    /// <summary>The four player objects, index = playerClientId.</summary>
    public PlayerControllerB[] Players = new PlayerControllerB[4];

    /// <summary>Player 0, the host's own player.</summary>
    public PlayerControllerB LocalPlayer
    {
        get { return Players[0]; }
    }

    // Where each player stood when set up (EndRound puts them back there).
    private readonly Vector3[] spawnSpots = new Vector3[4];

    // The scene objects this round made (destroyed when the next round is hosted).
    private readonly List<GameObject> roots = new List<GameObject>();

    /// <summary>
    /// Sets up a landed round as the game would on the host and runs one frame so that Start runs
    /// (StartOfRound.Start among them); the previous round's objects are destroyed first (one frame).
    /// </summary>
    public static StandInRound Host()
    {
        if (Current != null)
        {
            Current.Destroy();
            Engine.Frame();
        }
        StandInRound round = new StandInRound();
        Current = round;
        round.Build();
        Engine.Frame();
        return round;
    }

    private void Build()
    {
        NameLayers();

        GameObject netGo = Root("NetworkManager", Vector3.zero);
        Net = netGo.AddComponent<NetworkManager>();
        NetworkManager.SetSingleton(Net);
        Net.StartHost();

        if (SpiderType == null || Level == null)
        {
            MakeAssets();
        }
        MakeLevel();

        GameObject ship = Root("HangarShip", ShipPoint);
        GameObject elevator = Child("ElevatorTransform", ship.transform, Vector3.zero);
        GameObject props = Child("PropsContainer", ship.transform, Vector3.zero);
        GameObject notSpawned = Root("NotSpawnedPosition", new Vector3(0f, -100f, 0f));
        GameObject spectate = Child("SpectateCamera", ship.transform, new Vector3(0f, 3f, -4f));
        Camera spectateCamera = spectate.AddComponent<Camera>();
        spectateCamera.enabled = false;

        RoundStart = Singleton<StartOfRound>("StartOfRound");
        Manager = Singleton<RoundManager>("RoundManager");
        Hud = Singleton<HUDManager>("HUDManager");
        Clock = Singleton<TimeOfDay>("TimeOfDay");
        Session = Root("GameNetworkManager", Vector3.zero).AddComponent<GameNetworkManager>();
        QuickMenu = Root("QuickMenu", Vector3.zero).AddComponent<QuickMenuManager>();

        Hud.gameOverAnimator = Child("GameOverScreen", Hud.transform, Vector3.zero).AddComponent<Animator>();
        GameObject sun = Child("SunDirect", Clock.transform, new Vector3(0f, 80f, 0f));
        sun.transform.rotation = Quaternion.Euler(50f, 30f, 0f);
        Clock.sunDirect = sun.AddComponent<Light>();
        Clock.currentLevelWeather = Level.currentWeather;

        Manager.currentLevel = Level;
        Manager.insideAINodes = InsideNodes.ToArray();
        Manager.outsideAINodes = OutsideNodes.ToArray();
        Manager.outsideAINodesUnordered = OutsideNodes.ToArray();
        Manager.mapPropsContainer = Root("MapPropsContainer", Vector3.zero);
        Manager.spawnedScrapContainer = Root("SpawnedScrapContainer", Vector3.zero).transform;
        Manager.scrapValueMultiplier = 0.4f;

        RoundStart.collidersAndRoomMask = (1 << RoomLayer) | (1 << CollidersLayer);
        RoundStart.collidersAndRoomMaskAndDefault = (1 << 0) | (1 << RoomLayer) | (1 << CollidersLayer);
        RoundStart.currentLevel = Level;
        RoundStart.currentLevelID = Level.levelID;
        RoundStart.randomMapSeed = 12345;
        RoundStart.playerRagdolls = new List<GameObject> { BodyPrefab };
        RoundStart.ragdollGrabbableObjectPrefab = RagdollItemPrefab;
        RoundStart.spectateCamera = spectateCamera;
        RoundStart.elevatorTransform = elevator.transform;
        RoundStart.notSpawnedPosition = notSpawned.transform;
        RoundStart.propsContainer = props.transform;
        RoundStart.footstepSurfaces = FootstepSurfaces;
        RoundStart.shipHasLanded = true;
        RoundStart.inShipPhase = false;

        for (int i = 0; i < Players.Length; i++)
        {
            Players[i] = MakePlayer(i);
        }
        RoundStart.allPlayerScripts = Players;
        RoundStart.ClientPlayerList[0] = 0;
        Session.localPlayerController = LocalPlayer;
        MovePlayer(LocalPlayer, Indoors);
        spawnSpots[0] = Indoors;
        LocalPlayer.isPlayerControlled = true;
        // The game keeps the cursor locked while the local player plays.
        Cursor.lockState = CursorLockMode.Locked;
    }

    // ---- players ----------------------------------------------------------------------------------

    /// <summary>
    /// A teammate joins: client `index` connects, owns player `index`, which is controlled, alive and
    /// standing at `at` (inside or outside by where that is).
    /// </summary>
    public PlayerControllerB AddPlayer(int index, Vector3 at)
    {
        PlayerControllerB p = Players[index];
        ulong id = (ulong)index;
        if (index != 0)
        {
            Net.ConnectClient(id);
            p.NetworkObject.ChangeOwnership(id);
        }
        p.actualClientId = id;
        p.isPlayerControlled = true;
        p.isPlayerDead = false;
        p.health = 100;
        RoundStart.ClientPlayerList[id] = index;
        spawnSpots[index] = at;
        MovePlayer(p, at);
        return p;
    }

    /// <summary>Puts a player at a point on the ground; isInsideFactory follows where that is.</summary>
    public void MovePlayer(PlayerControllerB p, Vector3 at)
    {
        p.transform.position = at;
        p.isInsideFactory = IsIndoors(at);
    }

    /// <summary>
    /// Puts an item of the given kind ("Shovel", "Knife" or "Scrap") in the player's hands, as picking
    /// it up would: spawned, held, parented to the item holder.
    /// </summary>
    public GrabbableObject GiveItem(PlayerControllerB p, string kind)
    {
        GameObject prefab = kind == "Shovel" ? ShovelItem.spawnPrefab : kind == "Knife" ? KitchenKnifeItem.spawnPrefab : ScrapItem.spawnPrefab;
        GameObject go = Object.Instantiate(prefab, p.localItemHolder.position, Quaternion.identity, p.localItemHolder);
        GrabbableObject item = go.GetComponent<GrabbableObject>();
        go.GetComponent<NetworkObject>().Spawn(false);
        item.isHeld = true;
        item.playerHeldBy = p;
        p.isHoldingObject = true;
        p.currentlyHeldObjectServer = item;
        return item;
    }

    private PlayerControllerB MakePlayer(int index)
    {
        bool local = index == 0;
        GameObject go = Root("Player" + index, RoundStart.notSpawnedPosition.position);
        go.tag = "Player";
        go.layer = PlayersLayer;

        GameObject spine = Child("UpperSpine", go.transform, new Vector3(0f, 1.35f, 0f));
        GameObject spinePoint = Child("UpperSpineLocalPoint", spine.transform, new Vector3(0f, 0.15f, 0f));
        GameObject cam = Child("PlayerCamera", go.transform, new Vector3(0f, 1.55f, 0f));
        if (local)
        {
            cam.tag = "MainCamera";
        }
        GameObject eye = Child("PlayerEye", cam.transform, Vector3.zero);
        GameObject visor = Child("PlayerVisor", cam.transform, new Vector3(0f, 0f, 0.05f));
        GameObject holder = Child("LocalItemHolder", cam.transform, new Vector3(0.3f, -0.25f, 0.5f));
        GameObject night = Child("NightVision", cam.transform, Vector3.zero);
        GameObject status = Child("StatusEffectAudio", go.transform, new Vector3(0f, 1.5f, 0f));
        GameObject voice = Child("VoiceAudio", go.transform, new Vector3(0f, 1.5f, 0f));
        GameObject nameCanvas = Child("PlayerNameCanvas", go.transform, new Vector3(0f, 2.4f, 0f));
        GameObject tip = Child("CursorTip", go.transform, Vector3.zero);
        // The player's drawn body model.
        Child("ScavengerModel", go.transform, Vector3.zero).AddComponent<SkinnedMeshRenderer>();

        CharacterController controller = go.AddComponent<CharacterController>();
        controller.center = new Vector3(0f, 1f, 0f);
        controller.height = 2f;
        controller.radius = 0.4f;
        go.AddComponent<NetworkObject>();
        PlayerControllerB p = go.AddComponent<PlayerControllerB>();

        p.playerClientId = (ulong)index;
        p.actualClientId = (ulong)index;
        p.playerUsername = "Player #" + index;
        p.health = 100;
        p.isPlayerControlled = false;
        p.thisController = controller;
        p.playerCollider = controller;
        p.thisPlayerBody = go.transform;
        p.upperSpine = spine.transform;
        p.upperSpineLocalPoint = spinePoint.transform;
        p.gameplayCamera = cam.AddComponent<Camera>();
        p.gameplayCamera.enabled = local;
        p.playerEye = eye.transform;
        p.localVisor = visor.transform;
        p.localItemHolder = holder.transform;
        p.nightVision = night.AddComponent<Light>();
        p.nightVision.enabled = local;
        p.nightVision.range = 12f;
        p.statusEffectAudio = status.AddComponent<AudioSource>();
        p.currentVoiceChatAudioSource = voice.AddComponent<AudioSource>();
        voice.AddComponent<AudioLowPassFilter>();
        voice.AddComponent<OccludeAudio>();
        p.usernameCanvas = nameCanvas.AddComponent<Canvas>();
        p.usernameCanvas.renderMode = RenderMode.WorldSpace;
        p.usernameAlpha = nameCanvas.AddComponent<CanvasGroup>();
        p.usernameAlpha.alpha = 0f;
        p.cursorTip = tip.AddComponent<TextMeshProUGUI>();
        p.quickMenuManager = QuickMenu;

        // The game's player objects are in the scene from the start, owned by the server until
        // their client joins.
        p.NetworkObject.Spawn(false);
        spawnSpots[index] = RoundStart.notSpawnedPosition.position;
        return p;
    }

    // ---- enemies ----------------------------------------------------------------------------------

    /// <summary>
    /// Spawns an enemy of the type at the ground under `at` through RoundManager.SpawnEnemyGameObject,
    /// as the game does, and sets its side (outside: null = by where `at` is). Start runs at the next
    /// frame.
    /// </summary>
    public T Spawn<T>(EnemyType type, Vector3 at, bool? outside = null, float yaw = 0f) where T : EnemyAI
    {
        NetworkObjectReference r = Manager.SpawnEnemyGameObject(at, yaw, -1, type);
        NetworkObject no;
        if (!r.TryGet(out no))
        {
            return null;
        }
        T ai = no.GetComponentInChildren<T>();
        if (ai != null)
        {
            ai.SetEnemyOutside(outside ?? !IsIndoors(at));
            // It stays where it stands until its AI (or a host) sends it somewhere.
            ai.destination = ai.transform.position;
        }
        return ai;
    }

    public SandSpiderAI SpawnSpider(Vector3 at, bool? outside = null)
    {
        return Spawn<SandSpiderAI>(SpiderType, at, outside);
    }

    /// <summary>A Bracken; its favoriteSpot is the node on its side farthest from `at`.</summary>
    public FlowermanAI SpawnBracken(Vector3 at, bool? outside = null)
    {
        FlowermanAI b = Spawn<FlowermanAI>(BrackenType, at, outside);
        if (b != null)
        {
            GameObject far = null;
            foreach (GameObject n in b.isOutside ? OutsideNodes : InsideNodes)
            {
                if (far == null || Vector3.Distance(n.transform.position, at) > Vector3.Distance(far.transform.position, at))
                {
                    far = n;
                }
            }
            b.favoriteSpot = far != null ? far.transform : null;
        }
        return b;
    }

    public HoarderBugAI SpawnLootBug(Vector3 at, bool? outside = null)
    {
        return Spawn<HoarderBugAI>(LootBugType, at, outside);
    }

    public MaskedPlayerEnemy SpawnMasked(Vector3 at, bool? outside = null)
    {
        return Spawn<MaskedPlayerEnemy>(MaskedType, at, outside);
    }

    public DoublewingAI SpawnManticoil(Vector3 at, bool? outside = null)
    {
        return Spawn<DoublewingAI>(ManticoilType, at, outside);
    }

    public FlowerSnakeEnemy SpawnTulipSnake(Vector3 at, bool? outside = null)
    {
        return Spawn<FlowerSnakeEnemy>(TulipSnakeType, at, outside);
    }

    public CentipedeAI SpawnCentipede(Vector3 at, bool? outside = null)
    {
        return Spawn<CentipedeAI>(CentipedeType, at, outside);
    }

    // ---- the round's course -----------------------------------------------------------------------

    /// <summary>
    /// Lands as the game does on the host: out of the ship phase, RoundManager.LoadNewLevel with the
    /// map seed, the level's AI nodes gathered, FinishGeneratingNewLevelClientRpc, then landed.
    /// </summary>
    public void LoadLevel()
    {
        RoundStart.inShipPhase = false;
        RoundStart.shipHasLanded = false;
        Manager.LoadNewLevel(RoundStart.randomMapSeed, Level);
        RoundStart.currentLevel = Level;
        RoundStart.currentLevelID = Level.levelID;
        Manager.insideAINodes = GameObject.FindGameObjectsWithTag("AINode");
        Manager.GetOutsideAINodes(true);
        Manager.FinishGeneratingNewLevelClientRpc();
        RoundStart.shipHasLanded = true;
    }

    /// <summary>
    /// Ends the round as the game does when the ship leaves: the enemies are despawned,
    /// StartOfRound.ReviveDeadPlayers runs, the players are put back where they were set up, and the
    /// ship is in orbit (inShipPhase). One frame runs so the despawned objects go.
    /// </summary>
    public void EndRound()
    {
        foreach (EnemyAI e in Object.FindObjectsOfType<EnemyAI>())
        {
            NetworkObject no = e.NetworkObject;
            if (no != null && no.IsSpawned)
            {
                no.Despawn(true);
            }
            else
            {
                Object.Destroy(e.gameObject);
            }
        }
        Manager.SpawnedEnemies.Clear();
        RoundStart.ReviveDeadPlayers();
        for (int i = 0; i < Players.Length; i++)
        {
            if (Players[i] != null && Players[i].isPlayerControlled)
            {
                MovePlayer(Players[i], spawnSpots[i]);
            }
        }
        RoundStart.shipHasLanded = false;
        RoundStart.inShipPhase = true;
        Engine.Frame();
    }

    /// <summary>The crew is fired or the ship reset: StartOfRound.ResetShip.</summary>
    public void ResetShip()
    {
        RoundStart.ResetShip();
    }

    /// <summary>Destroys this round's scene objects and its enemies (at the end of the frame).</summary>
    public void Destroy()
    {
        foreach (EnemyAI e in Object.FindObjectsOfType<EnemyAI>())
        {
            Object.Destroy(e.gameObject);
        }
        foreach (GameObject go in roots)
        {
            if (go != null)
            {
                Object.Destroy(go);
            }
        }
        roots.Clear();
        if (Current == this)
        {
            Current = null;
        }
    }

    // ---- helpers ----------------------------------------------------------------------------------

    private static void NameLayers()
    {
        Engine.Layers[PlayersLayer] = "Players";
        Engine.Layers[PropsLayer] = "Props";
        Engine.Layers[RoomLayer] = "Room";
        Engine.Layers[FoliageLayer] = "Foliage";
        Engine.Layers[CollidersLayer] = "Colliders";
        Engine.Layers[TriggersLayer] = "Triggers";
        Engine.Layers[EnemiesLayer] = "Enemies";
        Engine.Layers[RagdollLayer] = "PlayerRagdoll";
        Engine.Layers[ScanNodeLayer] = "ScanNode";
        Engine.Layers[WallsLayer] = "Walls";
    }

    // A scene object at the top of the hierarchy, remembered so the round can be taken down.
    private GameObject Root(string name, Vector3 position)
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        roots.Add(go);
        return go;
    }

    // A child object (an asset's children are parented before any component is added, so none wakes).
    private static GameObject Child(string name, Transform parent, Vector3 localPosition, int layer = 0)
    {
        GameObject go = new GameObject(name);
        go.layer = layer;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    // A network singleton on its own object, spawned by the server as the scene's objects are.
    private T Singleton<T>(string name) where T : NetworkBehaviour
    {
        GameObject go = Root(name, Vector3.zero);
        NetworkObject no = go.AddComponent<NetworkObject>();
        T t = go.AddComponent<T>();
        no.Spawn(false);
        return t;
    }
}
